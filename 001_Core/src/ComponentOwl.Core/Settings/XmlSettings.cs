using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

namespace ComponentOwl.Core.Settings
{
    /// <summary>
    /// Represents a dictionary of persistant values. This classs provides methods for registry free
    /// serialization of multilayered settings.
    /// </summary>
    public sealed class XmlSettings
    {
        /// <summary>
        /// The default file extension.
        /// </summary>
        public const string DefaultExtension = ".xml";

        /// <summary>
        /// The name of the settings tag.
        /// </summary>
        private const string SettingsElement = "Settings";

        /// <summary>
        /// The name of the property tag.
        /// </summary>
        private const string PropertyElement = "Property";

        /// <summary>
        /// The name of the property tag's name attribute.
        /// </summary>
        private const string PropertyNameAttribute = "name";

        /// <summary>
        /// The name of the property tag's value attribute.
        /// </summary>
        private const string PropertyValueAttribute = "value";

        /// <summary>
        /// The name of the property tag's binary flag attribute.
        /// </summary>
        private const string PropertyIsBinaryAttribute = "isBinary";

        /// <summary>
        /// The identifier separator.
        /// </summary>
        private const char IdentifierSeparator = '.';

        /// <summary>
        /// Converts the specified identifiers to a concatenated name.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="identifiers"/> is null.
        /// </exception>
        /// <param name="identifiers">The identifiers to convert to a name.</param>
        /// <returns>
        /// The concatenated name created from the specified identifiers.
        /// </returns>
        public static string GetName(params string[] identifiers)
        {
            // All identifiers are checked before any text is built, so a null or invalid one
            // throws without producing a partial name.
            Checks.CheckCollection(identifiers, "identifiers");
            foreach (string identifier in identifiers)
                Checks.CheckString(identifier, "identifier");

            StringBuilder name = new StringBuilder();
            foreach (string identifier in identifiers)
            {
                name.Append(identifier);
                // Every identifier, the last one included, is followed by the separator: {"View",
                // "Width"} gives "View.Width.". Identifiers containing '.' can collide, because
                // {"View.Width"} gives the same name.
                name.Append(IdentifierSeparator);
            }

            return name.ToString();
        }

        /// <summary>
        /// The dictionary of all values.
        /// </summary>
        private readonly Dictionary<string, CachedSetting> values = new Dictionary<string, CachedSetting>();

        /// <summary>
        /// Determines whether the settings contain the specified value.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="identifiers"/> is null.</exception>
        /// <param name="identifiers">The name of the setting.</param>
        public bool Contains(string[] identifiers)
        {
            // The key carries the trailing separator added by GetName, so it does not match the
            // same text stored without that separator.
            return this.values.ContainsKey(GetName(identifiers));
        }

        /// <summary>
        /// Determines whether the settings contain the specified value.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        /// <param name="name">The name of the setting.</param>
        public bool Contains(string name)
        {
            Checks.CheckString(name, "name");
            return this.values.ContainsKey(name);
        }

        /// <summary>
        /// Returns the value, which is associated with the specified name.
        /// </summary>
        /// <typeparam name="T">The type of the unboxed value.</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="identifiers"/> is null.</exception>
        /// <param name="identifiers">The name associated with the value to return.</param>
        /// <returns>The value, which is associated with <paramref name="identifiers"/>.</returns>
        public T GetValue<T>(string[] identifiers)
        {
            return this.GetValue<T>(GetName(identifiers));
        }

        /// <summary>
        /// Returns the value, which is associated with the specified name.
        /// </summary>
        /// <typeparam name="T">The type of the unboxed value.</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        /// <param name="name">The name associated with the value to return.</param>
        /// <returns>The value, which is associated with <paramref name="name"/>.</returns>
        public T GetValue<T>(string name)
        {
            Checks.CheckString(name, "name");
            return this.GetValue<T>(name, default(T));
        }

        /// <summary>
        /// Returns the value, which is associated with the specified name or a specified default
        /// value, if no value matches.
        /// </summary>
        /// <typeparam name="T">The type of the unboxed value.</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="identifiers"/> is null.</exception>
        /// <param name="identifiers">The name associated with the value to return.</param>
        /// <param name="defaultValue">
        /// The value to return, if no value matches <paramref name="identifiers"/>.
        /// </param>
        /// <returns>
        /// The value, which is associated with <paramref name="identifiers"/> or
        /// <paramref name="defaultValue"/>.
        /// </returns>
        public T GetValue<T>(string[] identifiers, T defaultValue)
        {
            return this.GetValue<T>(GetName(identifiers), defaultValue);
        }

        /// <summary>
        /// Returns the value, which is associated with the specified name or a specified default
        /// value, if no value matches.
        /// </summary>
        /// <typeparam name="T">The type of the unboxed value.</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        /// <param name="name">The name associated with the value to return.</param>
        /// <param name="defaultValue">
        /// The value to return, if no value matches <paramref name="name"/>.
        /// </param>
        /// <returns>
        /// The value, which is associated with <paramref name="name"/> or
        /// <paramref name="defaultValue"/>.
        /// </returns>
        public T GetValue<T>(string name, T defaultValue)
        {
            Checks.CheckString(name, "name");
            CachedSetting value;
            if (this.values.TryGetValue(name, out value))
            {
                // A missing entry, a null result or an object of another type all yield
                // defaultValue instead of an invalid cast exception.
                object unboxed = value.GetObject(typeof(T));
                if (unboxed is T)
                    return (T)value.GetObject(typeof(T));
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets the value, which is associated with the specified name.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="identifiers"/> is null.</exception>
        /// <param name="identifiers">The name associated with the value to return.</param>
        /// <param name="value">The value to associate with <paramref name="identifiers"/>.</param>
        public void SetValue(string[] identifiers, object value)
        {
            this.SetValue(GetName(identifiers), value);
        }

        /// <summary>
        /// Sets the value, which is associated with the specified name.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        /// <param name="name">The name associated with the value to return.</param>
        /// <param name="value">The value to associate with <paramref name="name"/>.</param>
        public void SetValue(string name, object value)
        {
            Checks.CheckString(name, "name");
            CachedSetting target;
            // An existing name keeps its cached entry and only its value is replaced; a new name
            // adds an entry.
            if (this.values.TryGetValue(name, out target))
                target.SetObject(value);
            else
                this.values.Add(name, new CachedSetting(value));
        }

        /// <summary>
        /// Loads the specified file.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        /// <param name="path">The full file path to load.</param>
        public void Load(string path)
        {
            // This check runs before clearing, so a missing file leaves the current values
            // untouched.
            Checks.CheckPathExists(path, "path");
            // Loading replaces the values rather than merging them. Clearing happens before
            // parsing, so malformed XML throws from document.Load and leaves the settings empty.
            this.values.Clear();

            XmlDocument document = new XmlDocument();
            // Without a resolver, external DTDs and entities referenced by the file are not
            // fetched.
            document.XmlResolver = null;
            document.Load(path);

            // Only Property elements directly under a root Settings element are matched; any other
            // layout loads nothing.
            XmlNodeList propertyNodes =
                document.SelectNodes(string.Format("{0}/{1}", SettingsElement, PropertyElement));

            if (propertyNodes == null)
                return;

            foreach (XmlNode propertyNode in propertyNodes)
            {
                XmlAttribute nameAttribute = propertyNode.Attributes[PropertyNameAttribute];
                XmlAttribute valueAttribute = propertyNode.Attributes[PropertyValueAttribute];
                XmlAttribute isBinaryAttribute = propertyNode.Attributes[PropertyIsBinaryAttribute];

                // Entries missing any of the three attributes are skipped without error.
                if (nameAttribute == null || valueAttribute == null || isBinaryAttribute == null)
                    continue;

                string name = nameAttribute.Value;
                string value = valueAttribute.Value;

                // Empty names or values are dropped, which matches Save, since Save never writes
                // empty text.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
                    continue;

                bool isBinary;
                // bool.TryParse accepts "True" or "false" in any case, which covers what Save
                // writes; any other text skips the entry.
                if (!bool.TryParse(isBinaryAttribute.Value, out isBinary))
                    continue;

                // A name repeated in the file makes Add throw, leaving only the entries read
                // before it.
                this.values.Add(name, new CachedSetting(value, isBinary));
            }
        }

        /// <summary>
        /// Saves all settings to the specified file.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is null.</exception>
        /// <param name="path">The full file path to save to.</param>
        public void Save(string path)
        {
            Checks.CheckPath(path, "path");

            // This creates or overwrites the file, and the header declares UTF-8.
            XmlTextWriter writer = new XmlTextWriter(path, Encoding.UTF8);
            try
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement(SettingsElement);
                foreach (KeyValuePair<string, CachedSetting> setting in this.values)
                {
                    string name = setting.Key;
                    CachedSetting value = setting.Value;

                    // Settings with null or empty text are not written, so they are absent after a
                    // save and load.
                    if (string.IsNullOrEmpty(value.Text))
                        continue;

                    // Write the value
                    writer.WriteStartElement(PropertyElement);
                    writer.WriteAttributeString(PropertyNameAttribute, name);
                    writer.WriteAttributeString(PropertyValueAttribute, value.Text);
                    // bool.ToString writes "True" or "False", which Load reads back with
                    // bool.TryParse.
                    writer.WriteAttributeString(PropertyIsBinaryAttribute, value.IsBinary.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            finally
            {
                // The file is closed even when writing throws, but it may then hold a partial
                // document.
                writer.Close();
            }
        }
    }
}
