using System;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
  /// <summary>
  /// Implements the strategy pattern for <see cref="BlenderType"/>.
  /// </summary>
  public class BlenderData : PresetData, IJobData, ICloneable
  {
    // stores extra job data like a UI element that displays the job progress
    private object tag;

    #region Construction

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public BlenderData() { }

    #endregion

    #region Functions

    /// <summary>
    /// Creates a <see cref="BlenderData"/> subclass of matching
    /// <see cref="BlenderType"/>.
    /// </summary>
    /// <param name="type">
    /// The <see cref="BlenderType"/> of the instance to create.
    /// </param>
    /// <returns>
    /// A reference to a newly allocated instance of a
    /// <see cref="BlenderData"/> subclass.
    /// </returns>
    /// <exception cref="ApplicationException">
    /// <paramref name="type"/> is invalid.
    /// </exception>
    public static BlenderData FromType(BlenderType type)
    {
      switch (type)
      {
        case BlenderType.None:
          // A None blender is represented by null, so callers must accept a null result.
          return null;

        case BlenderType.Average:
          // Average uses the base class itself, which reads no preset properties of its own.
          return new BlenderData();

        case BlenderType.TwoBand:
          return new FastBlurBlenderData();

        case BlenderType.Multiband:
          return new MultibandBlenderData();

        default:
          // Any value not listed, such as an integer cast to the enum, ends up here.
          throw new ApplicationException(string.Format(SharpStitchMessages.BlenderUnknown, type));
      }
    }

    /// <inheritdoc/>
    public override bool SetPresetProperty(PresetProperty presetProperty)
    {
      Checks.CheckNotNull(presetProperty, "presetProperty");
      // The base recognizes no property, so it returns false; subclasses fall back to it for names
      // they do not handle.
      return false;
    }

    /// <inheritdoc/>
    public virtual object Clone()
    {
      BlenderData other = new BlenderData();
      CopyTo(other);
      return other;
    }

    #endregion

    #region Properties / Implementation of PresetData

    /// <inheritdoc/>
    public override Preset DefaultPreset
    {
      // A fresh Preset on every call lets subclasses add properties without changing a shared
      // instance.
      get { return new Preset("SharpStitch.BlenderDataDefaultPresetName"); }
    }

    /// <inheritdoc/>
    public override Preset CurrentPreset
    {
      get { return new Preset("SharpStitch.BlenderDataCurrentPresetName"); }
    }

    #endregion

    #region Implementation of IJobData

    /// <inheritdoc/>
    public object Tag
    {
      get { return tag; }
      set { tag = value; }
    }

    #endregion
  }
}
