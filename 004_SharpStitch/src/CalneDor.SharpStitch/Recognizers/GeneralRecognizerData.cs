using System;
using System.Globalization;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch {
	/// <summary>
	/// This class stores the recognizer data for the <see cref="GeneralRecognizer"/> class.
	/// </summary>
	public sealed class GeneralRecognizerData : RecognizerData {
		/// <summary>
		/// These keys are stored in presets. They must not collide with the base class names, which
		/// are only tried after these two fail to match.
		/// </summary>
		private const string FeatureMatchingLimitPropertyName = "recognizer-global-featureMatchingLimit";
		private const string ImageMatchingLimitPropertyName = "recognizer-global-imageMatchingLimit";

		/// <summary>
		/// Each default must lie between its minimum and maximum, because preset values go through
		/// the range-checked setters.
		/// </summary>
		public const int MinimumFeatureMatchingLimit = 2;
		public const int MaximumFeatureMatchingLimit = 10;
		public const int DefaultFeatureMatchingLimit = 4;
		public const int MinimumImageMatchingLimit = 2;
		public const int MaximumImageMatchingLimit = 12;
		public const int DefaultImageMatchingLimit = 6;

		private int featureMatchingLimit;
		private int imageMatchingLimit;

		/// <summary>
		/// Gets the default preset.
		/// </summary>
		public override Preset DefaultPreset {
			get {
				Preset preset = base.DefaultPreset;
				// Written with the invariant culture so that SetPresetProperty, which parses with
				// the same culture, can read the value back.
				preset.SetProperty(FeatureMatchingLimitPropertyName, DefaultFeatureMatchingLimit.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(ImageMatchingLimitPropertyName, DefaultImageMatchingLimit.ToString(CultureInfo.InvariantCulture));
				return preset;
			} // end getter
		} // end property DefaultPreset

		public override Preset CurrentPreset {
			get {
				Preset preset = base.CurrentPreset;
				preset.SetProperty(FeatureMatchingLimitPropertyName, FeatureMatchingLimit.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty(ImageMatchingLimitPropertyName, ImageMatchingLimit.ToString(CultureInfo.InvariantCulture));
				return preset;
			} // end getter
		} // end property CurrentPreset

		/// <summary>
		/// Gets or sets the maximum number of features in the first image to use for finding matchings.
		/// </summary>
		/// <value>A positive value representing a feature matching limit.</value>
		/// <exception cref="ArgumentOutOfRangeException">The specified value does not represent a valid feature matching limit.</exception>
		public int FeatureMatchingLimit {
			get {
				return featureMatchingLimit; 
			} // end getter
			set {
				Checks.CheckBounds(value, MinimumFeatureMatchingLimit, MaximumFeatureMatchingLimit, "features");
				featureMatchingLimit = value;
			} // end setter
		} // end property FeatureMatchingLimit

		/// <summary>
		/// Gets or sets the maximum number of matchings for each image.
		/// </summary>
		/// <value>A positive value representing a image matching limit.</value> 
		/// <exception cref="ArgumentOutOfRangeException">The specified value does not represent a valid image matching limit.</exception>
		public int ImageMatchingLimit {
			get {
				return imageMatchingLimit;
			} // end getter
			set {
				Checks.CheckBounds(value, MinimumImageMatchingLimit, MaximumImageMatchingLimit, "images");
				imageMatchingLimit = value;
			} // end setter
		} // end property ImageMatchingLimit

		/// <summary>
		/// Returns a copy of this <see cref="GeneralRecognizerData"/> instance.
		/// </summary>
		/// <returns>A new <see cref="GeneralRecognizerData"/> instance.</returns>
		public override object Clone() {
			GeneralRecognizerData data = new GeneralRecognizerData();
			CopyTo(data);
			return data;
		} // end method Clone

		public override bool SetPresetProperty(PresetProperty presetProperty) {
			Checks.CheckNotNull(presetProperty, "presetProperty");
			if (presetProperty.Name.Equals(FeatureMatchingLimitPropertyName, StringComparison.Ordinal)) {
				// Non-numeric text makes int.Parse throw. A number outside 2..10 is rejected by
				// the setter's bounds check.
				FeatureMatchingLimit = int.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
				return true;
			} // end if
			if (presetProperty.Name.Equals(ImageMatchingLimitPropertyName, StringComparison.Ordinal)) {
				ImageMatchingLimit = int.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
				return true;
			} // end if
			// Any other name falls back to the recognizer-level and nested settings handled by the
			// base class.
			return base.SetPresetProperty(presetProperty);
		} // end method SetPresetProperty
	
	} // end class GeneralRecognizerData
} // end namespace CalneDor.SharpStitch
