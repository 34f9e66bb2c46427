using System;
using System.Globalization;

using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch {
	/// <summary>
	/// Correspondence filter option data.
	/// </summary>
	public sealed class CorrespondenceFilterData : PresetData, ICloneable {
		/// <summary>
		/// Minimum threshold.
		/// </summary>
		public const double MinimumThreshold = 0.1;

		/// <summary>
		/// Maximum threshold.
		/// </summary>
		public const double MaximumThreshold = 0.9;

		/// <summary>
		/// Default threshold.
		/// </summary>
		public const double DefaultThreshold = 0.5;
		

		/// <summary>
		/// Preset property name for the <see cref="Threshold"/> property.
		/// </summary>
		private const string PRESET_NAME_THRESHOLD = "correspondenceFilter-twoNn-threshold";

		/// <summary>
		/// Gets the default preset.
		/// </summary>
		public override Preset DefaultPreset {
			get {
				var preset = new Preset(nameof(DefaultPreset));
				// Invariant culture keeps the stored text, such as "0.5", independent of the
				// current locale, so SetPresetProperty can parse it back.
				preset.SetProperty(PRESET_NAME_THRESHOLD, DefaultThreshold.ToString(CultureInfo.InvariantCulture));
				return preset;
			}
		}
		/// <summary>
		/// Gets the current preset.
		/// </summary>
		public override Preset CurrentPreset {
			get {
				var preset = new Preset(nameof(CurrentPreset));
				// A new preset is built on each call, so it reflects the threshold at the moment
				// of reading.
				preset.SetProperty(PRESET_NAME_THRESHOLD, Threshold.ToString(CultureInfo.InvariantCulture));
				return preset;
			}
		}



		/// <summary>
		/// Gets or sets the two nearest neighbors threshold value.
		/// </summary>
		/// <remarks>
		///	<para>
		///		The valid value range is [0.1, 0.9].
		///	</para>
		/// </remarks>
		public double Threshold {
			get => _threshold;
			set {
				Checks.CheckDouble(value, MinimumThreshold, MaximumThreshold, false, nameof(value));
				_threshold = value;
			}
		}

		/// <summary>
		/// The backing field of <see cref="Threshold"/>.
		/// </summary>
		private double _threshold;



		/// <summary>
		/// Creates a deep copy of this instance.
		/// </summary>
		/// <returns>deep copy</returns>
		public object Clone() {
			var clone = new CorrespondenceFilterData();
			// The clone starts as a new instance and receives this instance's values through
			// CopyTo.
			CopyTo(clone);
			return clone;
		}


		/// <summary>
		/// Sets the specified preset property.
		/// </summary>
		/// <param name="presetProperty">preset property</param>
		/// <returns>whether the property was handled</returns>
		public override bool SetPresetProperty(PresetProperty presetProperty) {
			#region Check Parameters
			Checks.CheckNotNull(presetProperty, nameof(presetProperty));
			#endregion // Check Parameters

			// true if the wanted preset property has been found
			bool isHandled = false;

			// Check for the correct property and
			// parse the string value to its native type
			if (presetProperty.Name.Equals(PRESET_NAME_THRESHOLD, StringComparison.Ordinal)) {
				// Assigning through the property rather than the field sends preset values through
				// the same range check as direct assignments.
				Threshold = double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
				isHandled = true;
			}

			// Returns false for any other property name, leaving Threshold unchanged.
			return isHandled;
		}
	}
}
