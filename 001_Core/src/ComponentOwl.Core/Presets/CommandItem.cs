/*
 * Associates a command name with its collection of presets; the name passes through
 * Checks.CheckString and the presets through Checks.CheckNotNull, and neither can be replaced
 * later.
 */
using ComponentOwl.Core.Collections;

namespace ComponentOwl.Core.Presets
{
	internal sealed class CommandItem
	{
		private readonly string name;
		private readonly PresetCollection presets;
		
		public string Name
		{
			get
			{
				return name;
			}
		}
		
		public PresetCollection Presets
		{
			get
			{
				return presets;
			}
		}
		
		public CommandItem(string name, PresetCollection presets)
		{
			Checks.CheckString(name, "name");
			Checks.CheckNotNull(presets, "presets");
			
			this.name = name;
			this.presets = presets;
		}
	}
}
