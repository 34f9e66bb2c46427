using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ComponentOwl.Core.Presets
{
	/// <summary>
	/// A named set of properties that <see cref="PresetData"/> reads and writes.
	/// </summary>
	public sealed class Preset : IEquatable<Preset>
	{
		private readonly string name;
		private readonly List<PresetProperty> properties = new List<PresetProperty>();

		public string Name
		{
			get { return name; }
		}

		public ReadOnlyCollection<PresetProperty> Properties
		{
			get { return properties.AsReadOnly(); }
		}

		public Preset(string name)
		{
			Checks.CheckString(name, "name");
			this.name = name;
		}

		public Preset(string name, IEnumerable<PresetProperty> properties)
			: this(name)
		{
			Checks.CheckNotNull(properties, "properties");
			foreach (PresetProperty property in properties)
				SetProperty(property.Name, property.Value);
		}

		/// <summary>
		/// Sets the value of the named property, adding the property when the preset lacks it.
		/// </summary>
		public void SetProperty(string propertyName, string value)
		{
			PresetProperty property = new PresetProperty(propertyName, value);
			int index = properties.FindIndex(p => p.Name.Equals(propertyName, StringComparison.Ordinal));
			if (index >= 0)
				properties[index] = property;
			else
				properties.Add(property);
		}

		/// <summary>
		/// Sets all properties of the specified preset in this one.
		/// </summary>
		public void Merge(Preset preset)
		{
			Checks.CheckNotNull(preset, "preset");
			foreach (PresetProperty property in preset.properties)
				SetProperty(property.Name, property.Value);
		}

		public bool Equals(Preset preset)
		{
			if (preset == null || preset.properties.Count != properties.Count)
				return false;
			foreach (PresetProperty property in properties)
				if (!preset.properties.Contains(property))
					return false;
			return true;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Preset);
		}

		public override int GetHashCode()
		{
			return properties.Count;
		}
	}
}
