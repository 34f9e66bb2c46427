/*
 * Holds the Harris keypoint detector settings and converts them to and from preset properties.
 * Each setter checks its value against the bounds declared here before storing it.
 * SetPresetProperty parses string values and assigns them through those setters, so presets read
 * from storage pass the same checks. DefaultPreset and CurrentPreset extend the base preset with
 * the six Harris keys written in invariant culture, which is the form SetPresetProperty parses
 * back.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;
using CalneDor.SharpStitch;

sealed class HarrisKeypointDetectorData : KeypointDetectorData
{
  //
  // Harris parameters data keys
  //

  const string KeyK = "keypointDetector-harris-k";
  const string KeySigma = "keypointDetector-harris-sigma";
  const string KeyThreshold = "keypointDetector-harris-threshold";
  const string KeyInterpolateExtrema = "keypointDetector-harris-interpolateExtrema";
  const string KeyAssignOrientation = "keypointDetector-harris-assignOrientation";
  const string KeyPatchRadius = "keypointDetector-harris-patchRadius";

  //
  // Harris parameters default values
  //

  const Double DefaultK = 0.04;
  const Double DefaultSigma = 1.2;
  /// <summary>
  /// Invariant formatting writes 1E+4 as "10000", and NumberStyles.Float reads both that form and
  /// exponent forms such as "1E+4".
  /// </summary>
  const Double DefaultThreshold = 1E+4;
  /// <summary>
  /// Stored as Double though PatchRadius is Int32; 4.0 formats as "4" in invariant culture, which
  /// Int32.Parse in SetPresetProperty accepts.
  /// </summary>
  const Double DefaultPatchRadius = 4;

  const Boolean DefaultInterpolateExtrema = true;
  const Boolean DefaultAssignOrientation = true;

  //
  // Harris parameter bounds
  //

  const Double MinK = DefaultK;
  const Double MaxK = 0.06;

  const Double MinSigma = 0;
  const Double MaxSigma = 100;

  const Int32 MinPatchRadius = 1;
  const Int32 MaxPatchRadius = 31;

  const Double MinThreshold = 1E+3;
  const Double MaxThreshold = 1E+6;

  //
  // Harris parameters accessors
  //

  Double k;
  Double sigma;
  Double threshold;


  Boolean interpolateExtrema;
  Boolean assignOrientation;

  Int32 patchRadius;

  public override Preset DefaultPreset
  {
    get
    {
      // Starts from the base preset so the shared detector keys stay present, then adds the Harris
      // keys on top.
      Preset preset = base.DefaultPreset;
      preset.SetProperty(KeyK, DefaultK.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeySigma, DefaultSigma.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyThreshold, DefaultThreshold.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyInterpolateExtrema, DefaultInterpolateExtrema.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyAssignOrientation, DefaultAssignOrientation.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyPatchRadius, DefaultPatchRadius.ToString(CultureInfo.InvariantCulture));

      return preset;
    }
  }

  public override Preset CurrentPreset
  {
    get
    {
      Preset preset = base.CurrentPreset;
      // Values are written with invariant culture so a preset saved under one locale parses under
      // another; for example 1.2 stays "1.2" rather than "1,2".
      preset.SetProperty(KeyK, K.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeySigma, Sigma.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyThreshold, Threshold.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyInterpolateExtrema, InterpolateExtrema.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyAssignOrientation, AssignOrientation.ToString(CultureInfo.InvariantCulture));
      preset.SetProperty(KeyPatchRadius, PatchRadius.ToString(CultureInfo.InvariantCulture));

      return preset;
    }
  }

  public Double K
  {
    get { return k; }
    set
    {
      Checks.CheckDouble(value, MinK, MaxK, "value");
      k = value;
    }
  }

  public Double Sigma
  {
    get { return sigma; }
    set
    {
      Checks.CheckDouble(value, MinSigma, MaxSigma, "value");
      sigma = value;
    }
  }

  public Double Threshold
  {
    get { return threshold; }
    set
    {
      Checks.CheckDouble(value, MinThreshold, MaxThreshold, "value");
      threshold = value;
    }
  }

  public Int32 PatchRadius
  {
    get { return patchRadius; }
    set
    {
      Checks.CheckBounds(value, MinPatchRadius, MaxPatchRadius, "value");
      patchRadius = value;
    }
  }

  public Boolean InterpolateExtrema
  {
    set { interpolateExtrema = value; }
    get { return interpolateExtrema; }
  }

  public Boolean AssignOrientation
  {
    set { assignOrientation = value; }
    get { return assignOrientation; }
  }

  public override Object Clone()
  {
    // A new HarrisKeypointDetectorData is built, rather than a base instance, so the clone keeps
    // the derived type and its Harris parameters.
    HarrisKeypointDetectorData data = new HarrisKeypointDetectorData();
    CopyTo(data);

    return data;
  }

  public override Boolean SetPresetProperty(PresetProperty presetProperty)
  {
    Checks.CheckNotNull(presetProperty, "presetProperty");

    // Names match ordinally and case-sensitively. Each match parses the string and assigns through
    // the property, so an out-of-range value fails in the setter's check, and malformed text
    // throws from Parse.
    if (presetProperty.Name.Equals(KeyK, StringComparison.Ordinal))
    {
      K = Double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
      return true;
    }

    if (presetProperty.Name.Equals(KeySigma, StringComparison.Ordinal))
    {
      Sigma = Double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
      return true;
    }

    if (presetProperty.Name.Equals(KeyThreshold, StringComparison.Ordinal))
    {
      Threshold = Double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
      return true;
    }

    if (presetProperty.Name.Equals(KeyInterpolateExtrema, StringComparison.Ordinal))
    {
      // Boolean.Parse accepts "True" and "False" in any case, matching the Boolean.ToString output
      // written into the presets above.
      InterpolateExtrema = Boolean.Parse(presetProperty.Value);
      return true;
    }

    if (presetProperty.Name.Equals(KeyAssignOrientation, StringComparison.Ordinal))
    {
      AssignOrientation = Boolean.Parse(presetProperty.Value);
      return true;
    }

    if (presetProperty.Name.Equals(KeyPatchRadius, StringComparison.Ordinal))
    {
      PatchRadius = Int32.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
      return true;
    }

    // Keys that are not Harris keys fall through to the base class, which decides whether the
    // property is known.
    return base.SetPresetProperty(presetProperty);
  }
}
