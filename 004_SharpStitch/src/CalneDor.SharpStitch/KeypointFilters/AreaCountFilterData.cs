/*
 * Holds the area count read by GridKeypointFilter, with a default of 4 and a range of 1 to 100,
 * and maps it to and from a single preset key.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;
using CalneDor.SharpStitch;

sealed class AreaCountFilterData : KeypointFilterData
{
  //
  // Area count parameter constants
  //

  const String KeyAreaCount = "keypointFilter-areaCount";

  const UInt16 DefaultAreaCount = 4;

  /// <summary>
  /// Declared as Byte but cast to UInt16 for the check, so AreaCount must lie between 1 and 100.
  /// </summary>
  public const Byte MinAreaCount = 1;
  public const Byte MaxAreaCount = 100;

  //
  // Area count parameter accessors
  //

  UInt16 areaCount = DefaultAreaCount;

  public override Preset DefaultPreset
  {
    get
    {
      Preset preset = base.DefaultPreset;
      preset.SetProperty(KeyAreaCount, DefaultAreaCount.ToString(CultureInfo.InvariantCulture));

      return preset;
    }
  }

  public override Preset CurrentPreset
  {
    get
    {
      Preset preset = base.CurrentPreset;
      preset.SetProperty(KeyAreaCount, AreaCount.ToString(CultureInfo.InvariantCulture));

      return preset;
    }
  }

  public UInt16 AreaCount
  {
    get { return areaCount; }
    set
    {
      Checks.CheckBounds(value, (UInt16)MinAreaCount, (UInt16)MaxAreaCount, "value");
      areaCount = value;
    }
  }

  public override Boolean SetPresetProperty(PresetProperty presetProperty)
  {
    Checks.CheckNotNull(presetProperty, "presetProperty");

    if (presetProperty.Name.Equals(KeyAreaCount, StringComparison.Ordinal))
    {
      // A negative string or one above 65535 throws OverflowException from UInt16.Parse before any
      // range check; values from 101 to 65535 reach the setter and fail there.
      AreaCount = UInt16.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
      return true;
    }

    return base.SetPresetProperty(presetProperty);
  }

  public override Object Clone()
  {
    AreaCountFilterData data = new AreaCountFilterData();
    CopyTo(data);

    return data;
  }
}
