using System;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;
using CalneDor.SharpStitch;

/// <summary>
/// Implements the strategy pattern for <see cref="PyramidBlender"/>.
/// </summary>
internal sealed class MultibandBlenderData : BlenderData
{
  #region Constants

  /// <summary>
  /// The minimum number of bands.
  /// </summary>
  public const int MinimumBandCount = 0;
  private const bool BandCountAutoDefault = true;
  private const int BandCountMaximumDefault = 3;

  private const string BandCountAutoPresetProperty =
    "blender-multiband-autoBandCount";

  private const string BandCountMaximumPresetProperty =
    "blender-multiband-maximumBandCount";

  #endregion

  private bool bandCountAuto;
  private int bandCountMaximum;

  #region Properties / implementation of PresetData

  /// <inheritdoc/>
  public override Preset DefaultPreset
  {
    get
    {
      Preset preset = base.DefaultPreset;
      preset.SetProperty(BandCountAutoPresetProperty,
        BandCountAutoDefault.ToString());
      preset.SetProperty(BandCountMaximumPresetProperty,
        BandCountMaximumDefault.ToString());
      return preset;
    }
  }

  /// <inheritdoc/>
  public override Preset CurrentPreset
  {
    get
    {
      Preset preset = base.CurrentPreset;
      // Both values are written with ToString so that SetPresetProperty can parse them back, for
      // example true as "True" and 3 as "3".
      preset.SetProperty(BandCountAutoPresetProperty,
        bandCountAuto.ToString());
      preset.SetProperty(BandCountMaximumPresetProperty,
        bandCountMaximum.ToString());
      return preset;
    }
  }

  #endregion

  #region Properties

  /// <summary>
  /// Gets or sets a value that indicates whether the number of bands is
  /// automatically determined.
  /// </summary>
  public bool AutoBandCount
  {
    get { return bandCountAuto; }
    set { bandCountAuto = value; }
  }

  /// <summary>
  /// Gets or sets the maximum number of overlapping images for an
  /// automatically determined number of bands.
  /// </summary>
  /// <remarks>
  /// Requires <see cref="AutoBandCount"/> to be <c>true</c>.
  /// </remarks>
  public int MaximumBandCount
  {
    get { return bandCountMaximum; }
    set
    {
      // Zero is accepted, matching MinimumBandCount, and negative counts are rejected.
      Checks.CheckTrue(value >= 0, "value");
      bandCountMaximum = value;
    }
  }

  #endregion

  #region Functions

  /// <inheritdoc/>
  public override bool SetPresetProperty(PresetProperty presetProperty)
  {
    Checks.CheckNotNull(presetProperty, "presetProperty");

    // Names compare ordinally, so they must match exactly, including case.
    if (presetProperty.Name.Equals(
      BandCountAutoPresetProperty, StringComparison.Ordinal))
    {
      // The field is set directly because any bool is valid. Boolean.Parse ignores case, so "True"
      // from ToString reads back, while other text throws.
      bandCountAuto = Boolean.Parse(presetProperty.Value);
      return true;
    }

    if (presetProperty.Name.Equals(
      BandCountMaximumPresetProperty, StringComparison.Ordinal))
    {
      // Going through the property applies the same non-negative check as the setter, so "-1" is
      // rejected. Int32.Parse throws on non-numeric text.
      MaximumBandCount = Int32.Parse(presetProperty.Value);
      return true;
    }
    else
      return base.SetPresetProperty(presetProperty);
  }

  #endregion
}
