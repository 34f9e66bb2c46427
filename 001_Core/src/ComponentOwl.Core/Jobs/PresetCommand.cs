/*
 * Base for commands whose settings are held as presets, joining PresetData's preset handling to
 * the performer slot that CommandHistory calls. LoadPresets and SavePresets read and write a
 * presets file under the command's Name. They keep a reserved "lastUsed" entry out of the caller's
 * collection and use it to restore or remember the current settings. ToXml writes the current
 * preset as one element named after Name, with one attribute per property name/value pair.
 */
using ComponentOwl.Core.Presets;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ComponentOwl.Core.Jobs
{
	public abstract class PresetCommand : PresetData, IActionCommand, ICommand
	{
		/// <summary>
		/// Reserved preset name; SavePresets rejects caller presets that use it.
		/// </summary>
		public const string LastUsedPresetName = "lastUsed";

		private ICommandPerformer commandPerformer_;

		public abstract string Name { get; }

		public ICommandPerformer CommandPerformer
		{
			get
			{
				return commandPerformer_;
			}
			set
			{
				commandPerformer_ = value;
			}
		}

		public override Preset DefaultPreset
		{
			get
			{
				// DefaultPreset and CurrentPreset each build a new Preset on every call, named
				// from a resource string.
				return new Preset(ResourceStringLoader.GetString(2967));
			}
		}

		public override Preset CurrentPreset
		{
			get
			{
				return new Preset(ResourceStringLoader.GetString(2959));
			}
		}

		public virtual Preset RandomPreset
		{
			get
			{
				// Null means the command offers no random preset.
				return null;
			}
		}

		public abstract string Text { get; }

		/// <summary>
		/// When false, LoadPresets does not apply the lastUsed entry and SavePresets does not write
		/// one.
		/// </summary>
		protected virtual bool RememberLastUsedPreset
		{
			get
			{
				return true;
			}
		}

		protected PresetCommand()
		{
		}

		/// <summary>
		/// Passing false skips applying DefaultPreset while PresetData is constructed.
		/// </summary>
		protected PresetCommand(bool setDefaultPreset) : base(setDefaultPreset)
		{
		}

		public PresetCollection LoadPresets(string pathPresets)
		{
			Checks.CheckPath(pathPresets, "pathPresets");
			PresetCollection presets = PresetCollection.LoadPresets(pathPresets, Name);
			List<Preset> lastUsedPresets = new List<Preset>();
			foreach (Preset preset in presets)
			{
				// Names are matched exactly with an ordinal comparison.
				if (preset.Name.Equals(PresetCommand.LastUsedPresetName, StringComparison.Ordinal))
				{
					lastUsedPresets.Add(preset);
				}
			}
			if (lastUsedPresets.Count > 0)
			{
				// If several lastUsed entries exist, all are removed from the result and only the
				// first is applied.
				Preset lastUsedPreset = lastUsedPresets[0];
				foreach (Preset preset2 in lastUsedPresets)
				{
					presets.Remove(preset2);
				}
				if (RememberLastUsedPreset)
				{
					SetPreset(lastUsedPreset);
				}
			}
			return presets;
		}

		public void SavePresets(PresetCollection presets, string pathPresets, bool saveLastUsedPreset)
		{
			Checks.CheckNotNull(presets, "presets");
			Checks.CheckPath(pathPresets, "pathPresets");
			foreach (Preset preset in presets)
			{
				// Throws on the first caller preset that uses the reserved name.
				Checks.CheckFalse(preset.Name.Equals(PresetCommand.LastUsedPresetName, StringComparison.Ordinal), "A preset with the name '" + PresetCommand.LastUsedPresetName + "' cannot be saved in the presets file.");
			}
			if (saveLastUsedPreset && RememberLastUsedPreset)
			{
				// The entry is added to the caller's collection and stays there after the call.
				presets.Add(new Preset(PresetCommand.LastUsedPresetName, CurrentPreset.Properties));
			}
			presets.SavePresets(pathPresets, Name);
		}

		public void SetCommandPerformer(ICommandPerformer commandPerformer)
		{
			commandPerformer_ = commandPerformer;
		}

		/// <summary>
		/// Returns false for every non-null property, so this class applies no property itself.
		/// </summary>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, "presetProperty");
			return false;
		}

		public override string ToString()
		{
			return Text;
		}

		public void ToXml(XmlTextWriter writer)
		{
			writer.WriteStartElement(Name);
			Preset currentPreset = CurrentPreset;
			if (currentPreset != null)
			{
				foreach (PresetProperty presetProperty in currentPreset.Properties)
				{
					writer.WriteAttributeString(presetProperty.Name, presetProperty.Value);
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// The performer is copied along with the preset, so the copy is run by the same performer.
		/// </summary>
		protected override void CopyTo(PresetData presetData)
		{
			PresetCommand presetCommand = presetData as PresetCommand;
			if (presetCommand != null)
			{
				presetCommand.CommandPerformer = CommandPerformer;
			}
			base.CopyTo(presetData);
		}
	}
}
