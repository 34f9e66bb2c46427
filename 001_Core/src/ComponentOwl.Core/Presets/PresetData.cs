/*
 * Base for objects whose settings are described by a Preset. SetPreset feeds each PresetProperty
 * to the abstract SetPresetProperty and falls back to DefaultPreset when a property is rejected.
 * Equality and hashing compare CurrentPreset values.
 */
using System;

namespace ComponentOwl.Core.Presets
{
	public abstract class PresetData : IEquatable<PresetData>
	{
		public abstract Preset CurrentPreset { get; }
		public abstract Preset DefaultPreset { get; }

		protected PresetData()
			: this(true)
		{
		}

		/// <summary>
		/// When setDefaultPreset is true, a non-null DefaultPreset is applied during construction.
		/// </summary>
		protected PresetData(bool setDefaultPreset)
		{
			if (setDefaultPreset)
			{
				Preset defaultPreset = DefaultPreset;
				if (defaultPreset != null)
				{
					SetPreset(defaultPreset);
				}
			}
		}

		public virtual bool Equals(PresetData presetData)
		{
			if (presetData == null)
				return false;
			return CurrentPreset.Equals(presetData.CurrentPreset);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			return Equals(obj as PresetData);
		}

		public override int GetHashCode()
		{
			return CurrentPreset.GetHashCode();
		}

		public void SetPreset(Preset preset)
		{
			Checks.CheckNotNull(preset, "preset");
			try
			{
				foreach (PresetProperty presetProperty in preset.Properties)
				{
					SetPresetProperty(presetProperty);
				}
			}
			catch (FormatException)
			{
				// A bad value falls back to the default. If the failing preset is the default
				// itself, the exception is rethrown, which stops the fallback from recursing
				// forever.
				if (preset.Equals(DefaultPreset))
					throw;
				SetPreset(DefaultPreset);
			}
			catch (ArgumentException)
			{
				if (preset.Equals(DefaultPreset))
					throw;
				SetPreset(DefaultPreset);
			}
		}

		public abstract bool SetPresetProperty(PresetProperty presetProperty);

		/// <summary>
		/// Copies by applying this object's current preset to the target.
		/// </summary>
		protected virtual void CopyTo(PresetData presetData)
		{
			Checks.CheckNotNull(presetData, "presetData");
			presetData.SetPreset(CurrentPreset);
		}
	}
}
