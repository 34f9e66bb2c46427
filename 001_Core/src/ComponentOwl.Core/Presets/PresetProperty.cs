/*
 * Immutable name and value pair of a preset, where two properties are equal only when both strings
 * match exactly by ordinal comparison.
 */
using System;

namespace ComponentOwl.Core.Presets
{
	/// <summary>
	/// A named value of a <see cref="Preset"/>.
	/// </summary>
	public sealed class PresetProperty : IEquatable<PresetProperty>
	{
		private readonly string name;
		private readonly string value;

		public string Name
		{
			get { return name; }
		}

		public string Value
		{
			get { return value; }
		}

		public PresetProperty(string name, string value)
		{
			Checks.CheckString(name, "name");
			// A null value is refused, and the name must pass the string check.
			Checks.CheckNotNull(value, "value");
			this.name = name;
			this.value = value;
		}

		public bool Equals(PresetProperty presetProperty)
		{
			// Ordinal comparison makes case count, so "Width" and "width" are different
			// properties. Preset.Equals relies on this through List.Contains.
			return presetProperty != null && name.Equals(presetProperty.name, StringComparison.Ordinal) && value.Equals(presetProperty.value, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as PresetProperty);
		}

		public override int GetHashCode()
		{
			// XOR of both hashes keeps equal properties hashing alike.
			return name.GetHashCode() ^ value.GetHashCode();
		}
	}
}
