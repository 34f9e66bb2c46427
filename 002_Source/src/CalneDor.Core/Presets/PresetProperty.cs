using System;
using System.Xml.Linq;

namespace CalneDor.Core.Presets {
	/// <summary>
	/// Serves as a base class for all types of preset properties. Preset property is atomic unit of the parameters preset.
	/// </summary>
	/// <remarks>
	/// In general <see cref="GroupPresetProperty">group</see> property can contains other properties, and
	/// plain <see cref="SimplePresetProperty">simple</see> and <see cref="XmlPresetProperty">XML</see> properties can't.<br/>
	/// Key is a string used as an unique identifier of the property within preset.<br/>
	/// This class is abstract and eventually it is derived by <see cref="SimplePresetProperty"/>, <see cref="GroupPresetProperty"/>
	/// and <see cref="XmlPresetProperty"/> classes that define specific property implementation.<br/>
	/// Note that <see cref="SimplePresetProperty"/> class is also abstract and serves as a base class for classes
	/// that represent concrete strongly-typed simple presets.
	/// </remarks>
	public abstract class PresetProperty : ICloneable {
		#region Private : Fields 

		/// <summary>
		/// Name of the XML element that represents <see cref="PresetProperty">preset property</see> within XML.
		/// </summary>
		public const string XmlName = @"PresetProperty";
		private const string _XmlKeyAttributeName = @"key";
		private const string _XmlTypeAttributeName = @"type";

		private readonly string _key;

		#endregion

		#region Public : Properties 

		/// <summary>
		/// Gets preset property type.
		/// </summary>
		public abstract PresetPropertyType Type { get; }

		/// <summary>
		/// Gets preset property key.
		/// </summary>
		public string Key {
			get { return this._key; }
		}

		#endregion

		#region Protected : Constructors 

		/// <summary>
		/// Initializes a new instance of the <see cref="PresetProperty"/> class.
		/// </summary>
		/// <param name="key">The preset property key.</param>
		protected PresetProperty(string key) {
			// The key is checked once and is readonly, so Key, GetHashCode and ToString stay fixed
			// for the instance's lifetime.
			Checks.CheckString(key);
			this._key = key;
		}
		#endregion

		#region Public : Methods 

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		public override int GetHashCode() {
			// The hash depends only on the key, so two properties with equal keys share a hash
			// regardless of type or content.
			return this._key.GetHashCode();
		}

		/// <summary>
		/// Converts the value of this instance to a <see cref="String"/>.
		/// </summary>
		/// <returns>Instance string representation.</returns>
		public override string ToString() {
			return this._key;
		}

		/// <summary>
		/// Converts the XML representation of a preset property to its corresponding strongly-typed instance.
		/// </summary>
		/// <param name="element">The XML element that represents preset property.</param>
		public static PresetProperty FromXml(XElement element) {
			Checks.CheckNotNull(element);
			// Both attributes are looked up in Preset.XmlNamespace, so they must match the names
			// ToXml writes. If either attribute is missing, Attribute returns null and reading
			// .Value throws NullReferenceException.
			string key = element.Attribute(Preset.XmlNamespace + _XmlKeyAttributeName).Value;
			// The type is stored as the enum member name (see ToXml), so renaming a
			// PresetPropertyType member breaks reading of existing XML.
			PresetPropertyType type = XmlConversions.ToEnum<PresetPropertyType>(element.Attribute(Preset.XmlNamespace + _XmlTypeAttributeName).Value);

			// Using specific FromXml function according to preset property type.
			switch (type) {
				// The key has already been read here and is passed in, so subclass readers parse
				// only their own content.
				case PresetPropertyType.Group:
					return GroupPresetProperty.FromXmlInternal(key, element);
				case PresetPropertyType.Simple:
					return SimplePresetProperty.FromXmlInternal(key, element);
				case PresetPropertyType.Xml:
					return XmlPresetProperty.FromXmlInternal(key, element);
				default:
					// This is reached for any enum value other than the three handled types,
					// including undefined numeric values.
					throw new ApplicationException(string.Format(Strings.UnexpectedPresetPropertyType, type));
			}
		}

		/// <summary>
		/// Converts the current instance to its corresponding XML representation.
		/// </summary>
		public XElement ToXml() {
			// The key and type attributes are added before ToXmlInternal runs, so subclasses only
			// append their own content to an element that is already tagged.
			XElement result = new XElement(Preset.XmlNamespace + XmlName,
					new XAttribute(Preset.XmlNamespace + _XmlKeyAttributeName, Key),
					new XAttribute(Preset.XmlNamespace + _XmlTypeAttributeName, Type.ToString()));
			ToXmlInternal(result);
			return result;
		}
		#endregion

		#region Abstract Public Methods		

		/// <summary>
		/// Creates a new object that is a copy of the current instance.
		/// </summary>
		public abstract object Clone();

		#endregion

		#region Abstract Protected Methods		

		/// <summary>
		/// Does the actual conversion of the current instance to its corresponding XML representation.
		/// </summary>
		/// <param name="element">The root XML element corresponding to the current property.</param>
		protected abstract void ToXmlInternal(XElement element);

		#endregion
	}
}
