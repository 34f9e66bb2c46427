using System;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// Represents data for Calibrator job instance.
	/// </summary>
	public sealed class CalibratorData : PresetData, IJobData, ICloneable
	{
		/// <summary>
		/// Minimum gain compensation pre-scaling factor.
		/// </summary>
		public const double MinimumGainCompensationPreScalingFactor = 0.01;

		/// <summary>
		/// Maximum gain compensation pre-scaling factor.
		/// </summary>
		public const double MaximumGainCompensationPreScalingFactor = 1.0;

		/// <summary>
		/// Default calibration options.
		/// </summary>
		private const CalibrationOptions DefaultCalibrationOptions = CalibrationOptions.None;

		/// <summary>
		/// Default gain compensation pre-scaling factor.
		/// </summary>
		private const double DefaultGainCompensationPreScalingFactor = 0.25;

		/// <summary>
		/// Name of the preset property that contains calibration options.
		/// </summary>
		private const string CalibrationOptionsPresetName = "calibrator-calibrationOptions";

		/// <summary>
		/// Name of the preset property that contains gain compensation pre-scaling factor.
		/// </summary>
		private const string GainCompensationPreScalingFactorPresetName =
			"calibrator-gainCompensationPreScalingFactor";

		/// <summary>
		/// Calibration options used by Calibrator.
		/// </summary>
		private CalibrationOptions calibrationOptions;

		/// <summary>
		/// Gain compensation pre-scaling factor.
		/// </summary>
		private double gainCompensationPreScalingFactor;

		/// <summary>
		/// Arbitrary data, which can be associated with current job item by the application.
		/// </summary>
		private object tag;

		#region IPresetData Members

		/// <summary>
		/// Gets preset containing default property values.
		/// </summary>
		public override Preset DefaultPreset
		{
			get
			{
				// Set default values of preset parameters.
				Preset preset = new Preset(Texts.PresetNameDefault);
				// Options are written as their integer value so that SetPresetProperty can read
				// them back with Int32.Parse.
				preset.SetProperty(CalibrationOptionsPresetName,
					Convert.ToString(0));
				// Invariant culture keeps the decimal point fixed, so 0.25 is stored as "0.25" on
				// every machine and Double.Parse in SetPresetProperty reads it back unchanged.
				preset.SetProperty(GainCompensationPreScalingFactorPresetName,
					DefaultGainCompensationPreScalingFactor.ToString(System.Globalization.CultureInfo.InvariantCulture));

				return preset;
			}
		}

		/// <summary>
		/// Gets preset containing current property values.
		/// </summary>
		public override Preset CurrentPreset
		{
			get
			{
				// Store current values of preset parameters.
				Preset preset = new Preset(Texts.PresetNameCurrent);
				// The integer cast must stay in step with the Int32.Parse in SetPresetProperty;
				// storing the enum name instead would make loading throw FormatException.
				preset.SetProperty(CalibrationOptionsPresetName,
					Convert.ToString((int)CalibrationOptions));
				preset.SetProperty(GainCompensationPreScalingFactorPresetName,
					GainCompensationPreScalingFactor.ToString(System.Globalization.CultureInfo.InvariantCulture));

				return preset;
			}
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets calibration options used by Calibrator.
		/// </summary>
		public CalibrationOptions CalibrationOptions
		{
			get { return calibrationOptions; }
			set { calibrationOptions = value; }
		}

		/// <summary>
		/// Gets or sets gain compensation pre-scaling factor.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Value of <see cref="GainCompensationPreScalingFactor"/> property is set outside
		/// the range from <see cref="MinimumGainCompensationPreScalingFactor"/> to
		/// <see cref="MaximumGainCompensationPreScalingFactor"/>.
		/// </exception>
		public double GainCompensationPreScalingFactor
		{
			get { return gainCompensationPreScalingFactor; }
			set
			{
				// Any value outside 0.01 to 1.0 is rejected with ArgumentOutOfRangeException,
				// including a value read from a preset.
				Checks.CheckDouble(value, MinimumGainCompensationPreScalingFactor,
					MaximumGainCompensationPreScalingFactor, "value");

				gainCompensationPreScalingFactor = value;
			}
		}

		#endregion

		#region IJobData Members

		/// <summary>
		/// Gets or sets arbitrary data, which can be associated with current job item by
		/// the application.
		/// </summary>
		public object Tag
		{
			get { return tag; }
			// Tag is written to neither DefaultPreset nor CurrentPreset, so it does not survive a
			// round trip through a preset.
			set { tag = value; }
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// Creates a copy of current instance.
		/// </summary>
		/// <returns>The copy of current instance.</returns>
		public object Clone()
		{
			CalibratorData clone = new CalibratorData();
			CopyTo(clone);

			return clone;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Assigns properties of the specified preset to current instance.
		/// </summary>
		/// <param name="presetProperty">Preset property.</param>
		/// <returns>true, if property was set successfully; otherwise, false.</returns>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, "presetProperty");

			// Names are matched case-sensitively. An unknown name returns false instead of
			// throwing, while a known name whose text does not parse throws from Int32.Parse or
			// Double.Parse.
			if (presetProperty.Name.Equals(CalibrationOptionsPresetName, StringComparison.Ordinal))
				CalibrationOptions = (CalibrationOptions)Int32.Parse(presetProperty.Value);
			else if (presetProperty.Name
				.Equals(GainCompensationPreScalingFactorPresetName, StringComparison.Ordinal))
				GainCompensationPreScalingFactor = Double.Parse(presetProperty.Value, System.Globalization.CultureInfo.InvariantCulture);
			else
				return false;

			return true;
		}

		#endregion
	}
}
