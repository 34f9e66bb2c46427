/*
 * Base for descriptor settings that stores the patch size and exposes it as a preset property.
 * Subclasses supply the default and allowed range, and add their own properties by extending
 * DefaultPreset, CurrentPreset and SetPresetProperty and calling the base.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
	public abstract class KeypointDescriptorData : PresetData, ICloneable
	{
		const string kPropertyPatchSize = "keypointDescriptor-patchSize";
		/// <summary>
		/// Holds 0 until PatchSize is assigned, since no member here copies DefaultPatchSize into
		/// it.
		/// </summary>
		private byte _patchSize;

		#region Properties

		public override Preset DefaultPreset
		{
			get
			{
				var preset = new Preset(SharpStitch.Resources.KeypointDescriptorDataCurrentPresetName);

				preset.SetProperty(kPropertyPatchSize, DefaultPatchSize.ToString(CultureInfo.InvariantCulture));

				return preset;
			}
		}

		public override Preset CurrentPreset
		{
			get
			{
				var preset = new Preset(SharpStitch.Resources.KeypointDescriptorDataDefaultPresetName);

				preset.SetProperty(kPropertyPatchSize, PatchSize.ToString(CultureInfo.InvariantCulture));

				return preset;
			}
		}

		public abstract byte DefaultPatchSize { get; }

		public byte PatchSize
		{
			get
			{
				return _patchSize;
			}
			set
			{
				// The range check uses the subclass limits, such as 4 to 64 for intensity, so
				// sizes outside them are refused before storing.
				Checks.CheckBounds(value, MinimumPatchSize, MaximumPatchSize, "value");

				_patchSize = value;
			}
		}

		public abstract byte MinimumPatchSize { get; }

		public abstract byte MaximumPatchSize { get; }

		#endregion

		protected KeypointDescriptorData()
		{
		}

		public static KeypointDescriptorData FromType(KeypointDescriptorType type)
		{
			switch (type)
			{
				case KeypointDescriptorType.Intensity:
					return new IntensityDescriptorData();

				case KeypointDescriptorType.Gradient:
					return new GradientDescriptorData();
			}

			throw new ApplicationException(String.Format(Properties.Resources.ExceptionKeypointDescriptorNotSupportedByTheApplication, type));
		}

		#region PresetData members

		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, "presetProperty");
	
			// Returns true only for the patch size name, so subclass overrides can tell whether
			// any level handled it. Text above 255 fails in Byte.Parse, and byte values outside
			// the range fail in the setter.
			if (presetProperty.Name.Equals(kPropertyPatchSize, StringComparison.Ordinal))
			{
				PatchSize = Byte.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
				return true;
			}

			return false;
		}

		#endregion

		#region System.ICloneable members

		/// <summary>
		/// Creates a new object that is a copy of the current instance.
		/// </summary>
		/// <returns>
		/// A new object that is a copy of this instance.
		/// </returns>
		public abstract object Clone();

		#endregion
	}
}
