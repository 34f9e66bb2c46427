/*
 * Holds the settings for the gradient descriptor: a patch size range and a Normalize flag. Both
 * are read and written through presets by adding one extra property to the base preset.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
	internal sealed class GradientDescriptorData : KeypointDescriptorData
	{
		const bool kDefaultNormalize = false;
		const string kPropertyNormalize = "keypointDescriptor-intensity-normalize";
		private bool _normalize;

		#region Properties

		public override Preset DefaultPreset
		{
			get
			{
				var preset = base.DefaultPreset;

				preset.SetProperty(kPropertyNormalize, kDefaultNormalize.ToString(CultureInfo.InvariantCulture));

				return preset;
			}
		}

		public override Preset CurrentPreset
		{
			get
			{
				var preset = base.CurrentPreset;

				preset.SetProperty(kPropertyNormalize, _normalize.ToString(CultureInfo.InvariantCulture));

				return preset;
			}
		}

		/// <summary>
		/// These limits are the intensity ones plus 2 for the gradient border, giving cells of
		/// (18−2)/4 = 4, (6−2)/4 = 1 and (66−2)/4 = 16 pixels.
		/// </summary>
		public override byte DefaultPatchSize
		{
			get
			{
				return 18;
			}
		}

		public override byte MinimumPatchSize
		{
			get
			{
				return 6;
			}
		}

		public override byte MaximumPatchSize
		{
			get
			{
				return 66;
			}
		}

		public bool Normalize
		{
			get
			{
				return _normalize;
			}
			set
			{
				_normalize = value;
			}
		}

		#endregion

		#region KeypointDescriptorData members

		public override object Clone()
		{
			var clone = new GradientDescriptorData();

			CopyTo(clone);

			return clone;
		}

		#endregion

		#region Public members

		/// <summary>
		/// Returns true when the property is the normalize flag, which Boolean.Parse reads and
		/// throws on if the text is not a valid boolean; any other name goes to the base.
		/// </summary>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, "presetProperty");
	
			if (presetProperty.Name.Equals(kPropertyNormalize, StringComparison.Ordinal))
			{
				_normalize = Boolean.Parse(presetProperty.Value);
				return true;
			}

			return base.SetPresetProperty(presetProperty);
		}

		#endregion
	}
}
