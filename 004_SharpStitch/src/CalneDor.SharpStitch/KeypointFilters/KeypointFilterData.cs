/*
 * Holds the keypoint filter's target point count, limited to 100 to 50000, and moves it to and
 * from presets as an invariant-culture string under a single property name. FromType picks the
 * data class for each filter type. Both DefaultPreset and CurrentPreset build a new Preset on
 * every read.
 */
using System;
using System.Globalization;

using ComponentOwl.Core;
using ComponentOwl.Core.Presets;
using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch {
  public class KeypointFilterData : PresetData, ICloneable {
    public const ushort MinimumPointCount = 100;
    public const ushort MaximumPointCount = 50000;

    public const ushort DefaultPointCount = 500;

    private const string PointCountName = "keypointFilter-pointCount";

    private ushort _pointCount;


    public override Preset DefaultPreset {
      get {
        Preset preset = new Preset(Resources.KeypointFilterDataDefaultPresetName);
        preset.SetProperty(PointCountName, DefaultPointCount.ToString(CultureInfo.InvariantCulture));
        return preset;
      }
    }

    public override Preset CurrentPreset {
      get {
        Preset preset = new Preset(Resources.KeypointFilterDataCurrentPresetName);
        preset.SetProperty(PointCountName, PointCount.ToString(CultureInfo.InvariantCulture));
        return preset;
      }
    }

    public ushort PointCount {
      get {
        return _pointCount;
      }
      set {
        // Values outside MinimumPointCount..MaximumPointCount are rejected, so 99 or 50001 fail
        // here.
        Checks.CheckBounds(value, MinimumPointCount, MaximumPointCount, Resources.PointCountArgument);
        _pointCount = value;
      }
    }

    /// <summary>
    /// Area gets its own subclass, while Maximum and Adaptive share this base class.
    /// </summary>
    public static KeypointFilterData FromType(KeypointFilterType type) {
      switch (type) {
        case KeypointFilterType.Maximum:
          return new KeypointFilterData();

        case KeypointFilterType.Area:
          return new AreaCountFilterData();

        case KeypointFilterType.Adaptive:
          return new KeypointFilterData();

        default:
          throw new ApplicationException(string.Format(Resources.UnsupportedKeypointFilterTypeExceptionMessage, type));
      }
    }

    /// <summary>
    /// This always creates the base type, so a subclass with extra state has to override it.
    /// </summary>
    public virtual object Clone() {
      KeypointFilterData data = new KeypointFilterData();
      CopyTo(data);
      return data;
    }

    /// <summary>
    /// Returning false tells the caller the property name is not one this class handles.
    /// </summary>
    public override bool SetPresetProperty(PresetProperty presetProperty) {
      Checks.CheckNotNull(presetProperty, Resources.PropertyArgument);

      if (presetProperty.Name.Equals(PointCountName, StringComparison.Ordinal)) {
        // Parsing is invariant-culture, and the result goes through the PointCount setter, so
        // out-of-range text is rejected there.
        PointCount = ushort.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        return true;
      }
      return false;
    }
  }
}
