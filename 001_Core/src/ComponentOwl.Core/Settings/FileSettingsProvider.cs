/*
 * Stores .NET application settings in an XML file, by default the executable path plus ".config",
 * under configuration/applicationSettings/<name> and configuration/userSettings/<name>, where
 * <name> is the XML-encoded application name. GetPropertyValues, GetPreviousVersion and
 * SetPropertyValues all go through LoadSettings, which parses the file once into two cached
 * dictionaries keyed by setting name. SaveSettings clears that cache and the cached XmlDocument,
 * rereads the file, rebuilds only this application's setting nodes and writes the whole document
 * back. String values are XML-escaped on write and unescaped on read, binary values become Base64
 * text, and Xml values are serializer output without a declaration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ComponentOwl.Core.Settings
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The field is always disposed")]
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public sealed class FileSettingsProvider : SettingsProvider, IApplicationSettingsProvider
    {
        private const string FILE_EXTENSION = ".config";
        private const string CONFIGURATION_NODE = "configuration";
        private const string APPLICATION_SETTINGS_NODE = "applicationSettings";
        private const string USER_SETTINGS_NODE = "userSettings";
        private const string SETTING_NODE = "setting";
        private const string VALUE_NODE = "value";
        private const string NAME_NODE = "name";
        private const string SERIALIZE_AS_NODE = "serializeAs";

        /// <summary>
        /// When false, SetPropertyValues skips application-scoped values and SaveSettings leaves
        /// the existing application section nodes untouched.
        /// </summary>
        private bool _allowStoreApplicationSettings;
        /// <summary>
        /// Held already XML-encoded; empty means not yet resolved, and the ApplicationName getter
        /// then fills it in.
        /// </summary>
        private string _applicationName;
        /// <summary>
        /// Explicit settings file path; null or empty means the default path next to the
        /// executable.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// These three caches are always cleared together, by the ApplicationSettingsPath setter
        /// and by SaveSettings; a null _applicationSettings is what makes LoadSettings parse the
        /// file again.
        /// </summary>
        private XmlDocument _xmlDocument;
        private Dictionary<string, SerializedSetting> _userSettings;
        private Dictionary<string, SerializedSetting> _applicationSettings;
        private XmlTextCodec _xmlContentEncoding;

        public bool AllowStoreApplicationSettings { get { return _allowStoreApplicationSettings; } set { _allowStoreApplicationSettings = value; } }
        public override string ApplicationName
        {
            [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.IsNullOrEmpty(System.String)")]
            get
            {
                // Resolved once: the product name is used unless it is blank after trimming,
                // otherwise the executable's file name without extension; assigning through the
                // property setter encodes it.
                if (string.IsNullOrEmpty(_applicationName))
                {
                    if (!string.IsNullOrEmpty(Application.ProductName.Trim()))
                        ApplicationName = Application.ProductName;
                    else
                        ApplicationName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                }
                return _applicationName;
            }
            // XmlConvert.EncodeName escapes characters not allowed in XML names, e.g. "My App"
            // becomes "My_x0020_App", so the value can serve as an element name and in
            // SelectNodes.
            set { _applicationName = XmlConvert.EncodeName(value); }
        }
        public string ApplicationSettingsPath
        {
            [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.IsNullOrEmpty(System.String)")]
            get { return !string.IsNullOrEmpty(_fileName) ? _fileName : Application.ExecutablePath + FILE_EXTENSION; }
            [SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.IsNullOrEmpty(System.String)")]
            set
            {
                string propertyName = ResourceStringLoader.GetString(4916);
                Checks.CheckPath(value, propertyName);
                // Caches are dropped only when the path changes as judged by IOUtils.AreSamePaths,
                // so assigning the same path again keeps the loaded data; after a change the next
                // read parses the new file.
                if (String.IsNullOrEmpty(_fileName) || !IOUtils.AreSamePaths(_fileName, value))
                {
                    _fileName = value;
                    _xmlDocument = null;
                    _userSettings = null;
                    _applicationSettings = null;
                }
            }
        }
        public FileSettingsProvider()
        {
        }

        /// <summary>
        /// Created on first use and then reused for all escaping and unescaping.
        /// </summary>
        private XmlTextCodec Encoder { get { if (_xmlContentEncoding == null) _xmlContentEncoding = new XmlTextCodec(); return _xmlContentEncoding; } }

        #region Loader Methods Operating On Nodes

        private static bool IsApplicationScoped(SettingsProperty property)
        {
            return HasScopeAttribute(property, typeof(ApplicationScopedSettingAttribute));
        }

        private static bool IsUserScoped(SettingsProperty property)
        {
            return HasScopeAttribute(property, typeof(UserScopedSettingAttribute));
        }

        /// <summary>
        /// Requires exactly one scope attribute on the property and throws when it has both or
        /// neither, then reports whether that one is the requested type; so IsApplicationScoped and
        /// IsUserScoped also throw for an unscoped property.
        /// </summary>
        private static bool HasScopeAttribute(SettingsProperty property, Type scopeAttribute)
        {
            string message = ResourceStringLoader.GetString(15020);
            Checks.CheckNotNull(property, message);
            Debug.Assert(scopeAttribute == typeof(ApplicationScopedSettingAttribute) ||
                         scopeAttribute == typeof(UserScopedSettingAttribute));
            message = ResourceStringLoader.GetString(14878);
            Checks.CheckTrue(scopeAttribute == typeof(ApplicationScopedSettingAttribute) ||
                             scopeAttribute == typeof(UserScopedSettingAttribute), message);
            bool isApplicationScoped = property.Attributes[typeof(ApplicationScopedSettingAttribute)] != null;
            bool isUserScoped = property.Attributes[typeof(UserScopedSettingAttribute)] != null;
            if (isUserScoped && isApplicationScoped)
                throw new Exception(string.Format(ResourceStringLoader.GetString(14948), property.Name));
            if (!isUserScoped && !isApplicationScoped)
                throw new Exception(string.Format(ResourceStringLoader.GetString(15776), property.Name));
            if (scopeAttribute == typeof(ApplicationScopedSettingAttribute))
                return isApplicationScoped;
            if (scopeAttribute == typeof(UserScopedSettingAttribute))
                return isUserScoped;
            throw new ApplicationException(string.Format(ResourceStringLoader.GetString(15850), property.Name));
        }

        private static void TrimWhiteSpaceRecursive(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                // Children are copied into an array first because removing nodes from the live
                // ChildNodes list while enumerating it would shift the remaining entries.
                var childNodes = new XmlNode[node.ChildNodes.Count];
                for (int i = 0; i < node.ChildNodes.Count; i++)
                    childNodes[i] = node.ChildNodes[i];
                foreach (XmlNode childNode in childNodes)
                {
                    // Only Whitespace nodes are removed; text and significant whitespace stay.
                    if (childNode.NodeType == XmlNodeType.Whitespace)
                    { node.RemoveChild(childNode); }
                    else
                    { TrimWhiteSpaceRecursive(childNode); }
                }
            }
        }

        #endregion Loader Methods Operating On Nodes

        private XmlDocument LoadXmlDocument(bool createOrReset)
        {
            // Returns the cached document when there is one; only a null cache causes a file read.
            if (_xmlDocument == null)
            {
                bool fileLoaded = false;
                if (File.Exists(ApplicationSettingsPath))
                {
                    // Only XmlException is caught, so I/O errors propagate. After a parse failure
                    // the field keeps the empty document created before Load, and fileLoaded stays
                    // false.
                    try
                    {
                        _xmlDocument = new XmlDocument();
                        // With no resolver, DTDs and external entities referenced by the file are
                        // not fetched.
                        _xmlDocument.XmlResolver = null;
                        _xmlDocument.Load(ApplicationSettingsPath);
                        fileLoaded = true;
                    }
                    catch (XmlException)
                    {
                    }
                }
                // A missing file yields null when createOrReset is false; when it is true, a
                // missing or unparsable file is replaced by a fresh document that holds only a
                // declaration, so the next save overwrites the unparsable content.
                if (!fileLoaded && createOrReset)
                {
                    _xmlDocument = new XmlDocument();
                    _xmlDocument.AppendChild(_xmlDocument.CreateXmlDeclaration(ResourceStringLoader.GetString(15658), ResourceStringLoader.GetString(15662), String.Empty));
                }
            }
            return _xmlDocument;
        }

        private SettingsPropertyValue LoadSettingsPropertyValue(SettingsProperty property, SerializedSetting setting)
        {
            var result = new SettingsPropertyValue(property);
            // IsDefault marks a setting that is absent from the file; the property's DefaultValue
            // is then handed back as the serialized value, which SettingsPropertyValue
            // deserializes when PropertyValue is read.
            if (setting.IsDefault)
            {
                result.SerializedValue = property.DefaultValue;
            }
            else
            {
                string value = setting.Value;
                SettingsSerializeAs serializeAs = property.SerializeAs;
                // The stored text is the value element's InnerXml, so String values are still
                // escaped markup and are decoded here, e.g. "a&lt;b" becomes "a<b"; Xml and Binary
                // text passes through unchanged.
                switch (serializeAs)
                {
                    case SettingsSerializeAs.String:
                        value = Encoder.Unescape(value);
                        break;
                }
                result.SerializedValue = value;
            }
            result.IsDirty = true;
            return result;
        }

        /// <summary>
        /// Reads the same file and cache as GetPropertyValues, so it returns the value currently
        /// stored for this property, or its default when the property is absent.
        /// </summary>
        public SettingsPropertyValue GetPreviousVersion(SettingsContext context, SettingsProperty property)
        {
            string message = ResourceStringLoader.GetString(15028);
            Checks.CheckNotNull(context, message);
            message = ResourceStringLoader.GetString(15020);
            Checks.CheckNotNull(property, message);
            Dictionary<string, SerializedSetting> applicationSettings, userSettings;
            LoadSettings(out applicationSettings, out userSettings);
            SerializedSetting settingsValue = SerializedSetting.Default;
            if (IsApplicationScoped(property))
            {
                // When the name is absent, TryGetValue sets settingsValue to the type's default
                // value, and LoadSettingsPropertyValue then checks it through IsDefault.
                applicationSettings.TryGetValue(property.Name, out settingsValue);
            }
            else
            {
                if (IsUserScoped(property))
                {
                    userSettings.TryGetValue(property.Name, out settingsValue);
                }
            }
            return LoadSettingsPropertyValue(property, settingsValue);
        }

        #region Loader Methods Operating Per Setting

        /// <summary>
        /// Returns one value for each scoped property in the collection, whether or not the file
        /// contains it; properties missing from the file come back with their DefaultValue.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            string message = ResourceStringLoader.GetString(15028);
            Checks.CheckNotNull(context, message);
            message = ResourceStringLoader.GetString(15013);
            Checks.CheckNotNull(collection, message);
            Dictionary<string, SerializedSetting> applicationSettings, userSettings;
            LoadSettings(out applicationSettings, out userSettings);
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                SerializedSetting settingsValue = SerializedSetting.Default;
                if (IsApplicationScoped(property))
                {
                    applicationSettings.TryGetValue(property.Name, out settingsValue);
                }
                else
                {
                    if (!IsUserScoped(property))
                        continue;
                    userSettings.TryGetValue(property.Name, out settingsValue);
                }
                values.Add(LoadSettingsPropertyValue(property, settingsValue));
            }
            return values;
        }

        #endregion Loader Methods Operating Per Setting

        public override void Initialize(string name, NameValueCollection config)
        {
            // ProviderBase.Initialize rejects an empty name and a null config, so both are filled
            // in before the base call.
            if (string.IsNullOrEmpty(name))
            {
                name = ResourceStringLoader.GetString(15056);
            }
            if (config == null)
            {
                config = new NameValueCollection();
            }
            base.Initialize(name, config);
        }

        public void Reset(SettingsContext context)
        {
            Checks.CheckNotNull(context, ResourceStringLoader.GetString(15028));
            // Saves two empty dictionaries. All user settings of this application are removed from
            // the file, but the application section is cleared only when
            // AllowStoreApplicationSettings is true.
            SaveSettings(new Dictionary<string, SerializedSetting>(), new Dictionary<string, SerializedSetting>());
        }

        /// <summary>
        /// Merges the given values into the cached dictionaries, which LoadSettings hands out by
        /// reference, and writes the whole set back, so settings not in the collection keep their
        /// stored values.
        /// </summary>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            Checks.CheckNotNull(context, ResourceStringLoader.GetString(15028));
            Checks.CheckNotNull(collection, ResourceStringLoader.GetString(15013));
            Dictionary<string, SerializedSetting> applicationSettings, userSettings;
            LoadSettings(out applicationSettings, out userSettings);
            foreach (SettingsPropertyValue value in collection)
            {
                Dictionary<string, SerializedSetting> targetCollection;
                if (IsApplicationScoped(value.Property))
                {
                    // Application-scoped values are dropped without error unless storing them is
                    // allowed.
                    if (!AllowStoreApplicationSettings)
                        continue;
                    targetCollection = applicationSettings;
                }
                else
                {
                    if (!IsUserScoped(value.Property))
                        continue;
                    targetCollection = userSettings;
                }
                string serializedValue;
                // A null PropertyValue is stored as an empty value element, whatever its
                // SerializeAs mode.
                if (value.PropertyValue != null)
                    switch (value.Property.SerializeAs)
                    {
                        case SettingsSerializeAs.String:
                            {
                                serializedValue = value.SerializedValue as string;
                                if (serializedValue != null)
                                {
                                    // Escaped because CreateSettingsNodes assigns the text as
                                    // InnerXml; e.g. "x & y" is stored as "x &amp; y".
                                    serializedValue = Encoder.Escape(serializedValue);
                                }
                                else
                                {
                                    serializedValue = string.Empty;
                                }
                            }
                            break;

                        case SettingsSerializeAs.Binary:
                            {
                                byte[] serializedBinary = value.SerializedValue as byte[];
                                if (serializedBinary != null)
                                {
                                    // Base64 uses only letters, digits, '+', '/' and '=', so it is
                                    // valid as InnerXml without escaping.
                                    serializedValue = Convert.ToBase64String(serializedBinary);
                                }
                                else
                                {
                                    serializedValue = string.Empty;
                                }
                            }
                            break;

                        case SettingsSerializeAs.Xml:
                            {
                                var namespaces = new XmlSerializerNamespaces();
                                // Mapping an empty prefix to an empty namespace keeps the
                                // serializer from writing its default xsi and xsd namespace
                                // declarations.
                                namespaces.Add("", "");
                                var serializer = new XmlSerializer(value.Property.PropertyType);
                                using (var textWriter = new StringWriter())
                                {
                                    // IndentedXmlWriter writes no XML declaration, so the result
                                    // is a bare element that can be placed inside the value node.
                                    using (var xmlCopy = new IndentedXmlWriter(textWriter))
                                    {
                                        serializer.Serialize(xmlCopy, value.PropertyValue, namespaces);
                                        xmlCopy.Close();
                                    }
                                    serializedValue = textWriter.ToString();
                                    textWriter.Close();
                                }
                            }
                            break;

                        default:
                            // Only String, Binary and Xml are handled; any other mode, such as
                            // ProviderSpecific, throws here.
                            throw new ApplicationException(string.Format(ResourceStringLoader.GetString(15045), value.Property.SerializeAs));
                    }
                else
                {
                    serializedValue = string.Empty;
                }
                var serializedSetting = new SerializedSetting(serializedValue, value.Property.SerializeAs);
                // Replaces an existing entry or adds a new one, keyed by the value's name.
                if (targetCollection.ContainsKey(value.Name))
                {
                    targetCollection[value.Name] = serializedSetting;
                }
                else
                {
                    targetCollection.Add(value.Name, serializedSetting);
                }
            }
            // Reached even when nothing was stored, so every call rewrites the file.
            SaveSettings(applicationSettings, userSettings);
        }

        public void Upgrade(SettingsContext context, SettingsPropertyCollection properties)
        {
        }

        internal static class NativeMethods
        {
            public enum HResults
            {
                /// <summary>
                /// Win32 error raised when a file is opened for writing while a user-mapped section
                /// of it is open; SaveSettings compares it with the low 16 bits of the exception's
                /// HRESULT.
                /// </summary>
                ERROR_USER_MAPPED_FILE = 1224
            }
        }

        /// <summary>
        /// Parses the file on the first call after a cache reset and returns the cached
        /// dictionaries after that. Layout read:
        /// configuration/(applicationSettings|userSettings)/&lt;ApplicationName&gt;/setting, with
        /// name and serializeAs attributes and a value child.
        /// </summary>
        private void LoadSettings(out Dictionary<string, SerializedSetting> applicationSettings, out Dictionary<string, SerializedSetting> userSettings)
        {
            if (_applicationSettings == null)
            {
                _userSettings = new Dictionary<string, SerializedSetting>();
                _applicationSettings = new Dictionary<string, SerializedSetting>();
                // The out parameters are assigned before any early return, so callers always
                // receive dictionaries, possibly empty, that are the cache itself.
                applicationSettings = _applicationSettings;
                userSettings = _userSettings;
                XmlDocument xmlDocument = LoadXmlDocument(false);
                // A missing file leaves both dictionaries empty but cached, so later calls do not
                // read the file again until the cache is reset.
                if (xmlDocument == null)
                    return;
                XmlNodeList appSettingsNodes = xmlDocument.SelectNodes(CONFIGURATION_NODE);
                if (appSettingsNodes == null)
                    return;
                foreach (XmlNode appSettings in appSettingsNodes)
                {
                    foreach (XmlNode childNode in appSettings.ChildNodes)
                    {
                        bool isAppSettings = childNode.Name.Equals(APPLICATION_SETTINGS_NODE, StringComparison.Ordinal);
                        bool isUserSettings = childNode.Name.Equals(USER_SETTINGS_NODE, StringComparison.Ordinal);
                        if (isAppSettings || isUserSettings)
                        {
                            // Only sections named after this application are read; sections of
                            // other applications in the same file are ignored here and left as
                            // they are by SaveSettings.
                            XmlNodeList currentAppSettings = childNode.SelectNodes(ApplicationName);
                            if (currentAppSettings == null)
                                continue;
                            foreach (XmlNode settings in currentAppSettings)
                            {
                                XmlNodeList settingNodes = settings.SelectNodes(SETTING_NODE);
                                if (settingNodes == null)
                                    continue;
                                foreach (XmlNode settingNode in settingNodes)
                                {
                                    if (settingNode.Attributes == null)
                                        continue;
                                    XmlAttribute nameAttribute = settingNode.Attributes[NAME_NODE];
                                    XmlAttribute serializeAsAttribute = settingNode.Attributes[SERIALIZE_AS_NODE];
                                    // Enum.IsDefined on a string is case-sensitive, so serializeAs
                                    // must match an enum name exactly, e.g. "String"; a lowercase
                                    // "string" is skipped even though the Parse that follows
                                    // ignores case.
                                    if (nameAttribute == null ||
                                        serializeAsAttribute == null ||
                                        !Enum.IsDefined(typeof(SettingsSerializeAs), serializeAsAttribute.Value))
                                        continue;
                                    SettingsSerializeAs serializeAs = (SettingsSerializeAs)Enum.Parse(typeof(SettingsSerializeAs), serializeAsAttribute.Value, true);
                                    // Defined but unhandled modes such as ProviderSpecific are
                                    // skipped.
                                    if (serializeAs != SettingsSerializeAs.String &&
                                        serializeAs != SettingsSerializeAs.Xml &&
                                        serializeAs != SettingsSerializeAs.Binary)
                                        continue;
                                    XmlNode valueNode = settingNode.SelectSingleNode(VALUE_NODE);
                                    if (valueNode == null)
                                        continue;
                                    Dictionary<string, SerializedSetting> targetCollection = isAppSettings ? applicationSettings : userSettings;
                                    // When a name occurs twice in the same scope, the first
                                    // setting in document order wins.
                                    if (targetCollection.ContainsKey(nameAttribute.Value))
                                        continue;
                                    // InnerXml keeps the raw markup; String values are unescaped
                                    // later, in LoadSettingsPropertyValue.
                                    targetCollection.Add(nameAttribute.Value, new SerializedSetting(valueNode.InnerXml, serializeAs));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                applicationSettings = _applicationSettings;
                userSettings = _userSettings;
            }
        }

        /// <summary>
        /// Clears every child and attribute of the application's section node and adds one setting
        /// element per dictionary entry, in enumeration order. Each value is inserted as InnerXml,
        /// so it must be a well-formed fragment; empty text gives an empty value element.
        /// </summary>
        private void CreateSettingsNodes(XmlDocument xmlDocument, XmlNode appSettings, Dictionary<string, SerializedSetting> settings)
        {
            appSettings.RemoveAll();

            foreach (var item in settings)
            {
                string key = item.Key;
                SerializedSetting value = item.Value;
                XmlNode valueNode = xmlDocument.CreateNode(XmlNodeType.Element, VALUE_NODE, string.Empty);
                valueNode.InnerXml = value.Value;
                XmlAttribute nameAttribute = xmlDocument.CreateAttribute(NAME_NODE);
                nameAttribute.Value = key;
                XmlAttribute serializeAsAttribute = xmlDocument.CreateAttribute(SERIALIZE_AS_NODE);
                serializeAsAttribute.Value = value.SerializeAs.ToString();
                XmlNode setting = xmlDocument.CreateNode(XmlNodeType.Element, SETTING_NODE, string.Empty);
                setting.Attributes.Append(nameAttribute);
                setting.Attributes.Append(serializeAsAttribute);
                setting.AppendChild(valueNode);
                appSettings.AppendChild(setting);
            }
        }

        private void SaveSettings(Dictionary<string, SerializedSetting> applicationSettings, Dictionary<string, SerializedSetting> userSettings)
        {
            // The caches are cleared before loading so that the document is reread from disk,
            // keeping content outside this application's sections, and so that the next
            // LoadSettings parses what is saved here. The dictionaries passed in stay usable
            // through the parameters.
            _xmlDocument = null;
            _userSettings = null;
            _applicationSettings = null;
            XmlDocument xmlDocument = LoadXmlDocument(true);
            // Missing configuration, section and application nodes are created as needed; existing
            // ones are reused.
            XmlNode configuration = xmlDocument.SelectSingleNode(CONFIGURATION_NODE);
            if (configuration == null)
            {
                configuration = xmlDocument.CreateNode(XmlNodeType.Element, CONFIGURATION_NODE, string.Empty);
                xmlDocument.AppendChild(configuration);
            }
            XmlNode applicationSettingsNode = configuration.SelectSingleNode(APPLICATION_SETTINGS_NODE);
            if (applicationSettingsNode == null)
            {
                applicationSettingsNode = xmlDocument.CreateNode(XmlNodeType.Element, APPLICATION_SETTINGS_NODE, string.Empty);
                configuration.AppendChild(applicationSettingsNode);
            }
            XmlNode userSettingsNode = configuration.SelectSingleNode(USER_SETTINGS_NODE);
            if (userSettingsNode == null)
            {
                userSettingsNode = xmlDocument.CreateNode(XmlNodeType.Element, USER_SETTINGS_NODE, string.Empty);
                configuration.AppendChild(userSettingsNode);
            }

            string userSettingsNodeName = ApplicationName;
            XmlNode applicationSettingSections = applicationSettingsNode.SelectSingleNode(userSettingsNodeName);
            if (applicationSettingSections == null)
            {
                applicationSettingSections = xmlDocument.CreateNode(XmlNodeType.Element, userSettingsNodeName, string.Empty);
                applicationSettingsNode.AppendChild(applicationSettingSections);
            }
            XmlNode userSettingSections = userSettingsNode.SelectSingleNode(userSettingsNodeName);
            if (userSettingSections == null)
            {
                userSettingSections = xmlDocument.CreateNode(XmlNodeType.Element, userSettingsNodeName, string.Empty);
                userSettingsNode.AppendChild(userSettingSections);
            }
            // Without permission, the application section keeps whatever setting nodes the file
            // already had.
            if (AllowStoreApplicationSettings)
                CreateSettingsNodes(xmlDocument, applicationSettingSections, applicationSettings);
            CreateSettingsNodes(xmlDocument, userSettingSections, userSettings);

            try
            {
                // The path is made absolute first, so a relative file name still yields a
                // directory.
                string directory = Path.GetDirectoryName(Path.GetFullPath(ApplicationSettingsPath));
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                TextWriter writer = null;
                try
                {
                    // Up to 10 attempts. A lock by a user-mapped section is retried after 100 ms,
                    // so the last attempt starts about 900 ms after the first, and its failure is
                    // rethrown. Any other IOException is rethrown at once.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            // Passing false truncates an existing file.
                            writer = new StreamWriter(ApplicationSettingsPath, false, System.Text.Encoding.UTF8);
                            break;
                        }
                        catch (IOException x)
                        {
                            int hResult = Marshal.GetHRForException(x);
                            if ((hResult & 0xffff) == (int)NativeMethods.HResults.ERROR_USER_MAPPED_FILE)
                            {
                                if (i >= 9)
                                    throw;
                                Thread.Sleep(100);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    if (writer != null)
                    {
                        using (XmlTextWriter textWriter = new XmlTextWriter(writer))
                        {
                            textWriter.Formatting = System.Xml.Formatting.Indented;
                            // Whitespace nodes kept from the loaded file are removed so the
                            // indented writer lays out every node the same way.
                            TrimWhiteSpaceRecursive(xmlDocument);
                            xmlDocument.Save(textWriter);
                        }
                        writer.Close();
                    }
                }
                finally
                {
                    // Also runs when saving throws; disposing after the Close above has no further
                    // effect.
                    if (writer != null)
                        writer.Dispose();
                }
            }
            catch (XmlException x)
            {
                // Only XML errors are wrapped; I/O errors from creating the directory or the file
                // propagate unchanged.
                throw new ApplicationException(ResourceStringLoader.GetString(15719), x);
            }
        }
    }
}
