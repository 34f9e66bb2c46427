/*
 * Holds the error metric shared by local estimators and converts it to and from a preset named
 * "Shared:". FromType picks the data class for an estimator kind, and RansacLocalEstimatorData is
 * returned through this type.
 */
using System;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
  public class LocalEstimatorData : PresetData, ICloneable
  {
    const String KeyErrorMetric = "localEstimator-errorMetric";

    const ErrorMetric DefaultErrorMetric = ErrorMetric.SymmetricTransfer;

    ErrorMetric errorMetric = DefaultErrorMetric;

    public override Preset DefaultPreset
    {
      get
      {
        // A fresh preset named "Shared:" is built here rather than taken from the base class.
        Preset preset = new Preset("Shared:");
        preset.SetProperty(KeyErrorMetric, DefaultErrorMetric.ToString());

        return preset;
      }
    }

    public override Preset CurrentPreset
    {
      get
      {
        Preset preset = new Preset("Shared:");
        // The metric is stored by its enum name, for example "SymmetricTransfer" for the default.
        preset.SetProperty(KeyErrorMetric, ErrorMetric.ToString());

        return preset;
      }
    }

    public ErrorMetric ErrorMetric
    {
      get { return errorMetric; }
      set { errorMetric = value; }
    }

    /// <summary>
    /// Simple uses this plain class and Ransac gets RansacLocalEstimatorData; any other value
    /// throws ApplicationException.
    /// </summary>
    public static LocalEstimatorData FromType(LocalEstimatorType type)
    {
      switch (type)
      {
        case LocalEstimatorType.Simple:
          return new LocalEstimatorData();

        case LocalEstimatorType.Ransac:
          return new RansacLocalEstimatorData();

        default:
          throw new ApplicationException(String.Format(Resources.LocalEstimatorUnknown, type));
      }
    }

    /// <summary>
    /// Always creates a plain LocalEstimatorData; because the method is virtual, a derived data
    /// type can override it to keep its own type.
    /// </summary>
    public virtual Object Clone()
    {
      LocalEstimatorData data = new LocalEstimatorData();
      CopyTo(data);

      return data;
    }

    public override Boolean SetPresetProperty(PresetProperty presetProperty)
    {
      Checks.CheckNotNull(presetProperty, "presetProperty");

      if (presetProperty.Name.Equals(KeyErrorMetric, StringComparison.Ordinal))
      {
        // Enum.Parse is case-sensitive here and also accepts a numeric string; an unknown name
        // throws ArgumentException.
        ErrorMetric = (ErrorMetric)Enum.Parse(typeof(ErrorMetric), presetProperty.Value);
        return true;
      }

      // Unknown keys return false instead of being passed to the base class.
      return false;
    }
  }
}
