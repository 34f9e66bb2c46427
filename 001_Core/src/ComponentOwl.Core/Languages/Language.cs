using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Describes a language.
    /// </summary>
    public sealed class Language
    {
        /// <summary>
        /// Name of language node in xml
        /// </summary>
        public const string XmlNodeLanguage = "Language";

        /// <summary>
        /// Name of name attribute in language node xml
        /// </summary>
        private const string XmlAttributeName = "name";

        /// <summary>
        /// Name of this Language.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Translation equivalents of the various source strings for this language.
        /// </summary>
        private readonly SortedDictionary<ulong, string> equivalents = new SortedDictionary<ulong, string>();

        /// <summary>
        /// Contains translation equivalent pairs. The key is the code (a combination of groupName.sourceStringCode) of the TranslationItemSource to be translated and the value is the translated text.
        /// </summary>
        /// <value>The equivalents.</value>
        public SortedDictionary<ulong, string> Equivalents
        {
            // The live dictionary is returned, so changes made through it change what Translate
            // finds. Keys are the codes from TranslationItemSource.GetCode, and the sorted order
            // makes ToXml write items in ascending code order.
            get { return equivalents; }
        }

        /// <summary>
        /// Gets the name of this Language.
        /// </summary>
        /// <value>The name of this Language.</value>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Language"/> class. Sets the language
        /// name to the default language.
        /// </summary>
        public Language()
            : this(LanguageTable.DefaultLanguageItem.Name)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Language"/> class using a specified language name.
        /// </summary>
        /// <param name="languageName">Name of the language.</param>
        public Language(string languageName)
        {
            LanguageTable.CheckLanguageName(languageName);
            name = languageName;
        }

        /// <summary>
        /// Loads a Language XML file and returns a Language instance matching the contents of the file.
        /// </summary>
        /// <param name="path">The path of the Language XML file.</param>
        /// <param name="loadContent">Pass <c>true</c> to load all translation equivalents, <c>false</c> to ignore equivalents.</param>
        /// <returns>A new Language instance.</returns>
        public static Language FromFile(string path, bool loadContent)
        {
            Checks.CheckPathExists(path, "path");

            // Every load failure below is rethrown as LanguageException with the original as inner
            // exception, so callers catch one type.
            XmlDocument document = new XmlDocument();
            try
            {
                document.Load(path);
            }
            catch (XmlException e)
            {
                throw new LanguageException(e.Message, e);
            }
            catch (IOException e)
            {
                throw new LanguageException(e.Message, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new LanguageException(e.Message, e);
            }
            catch (NotSupportedException e)
            {
                throw new LanguageException(e.Message, e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new LanguageException(e.Message, e);
            }

            // Only top-level nodes are searched. The first one named exactly "Language" (ordinal,
            // case-sensitive) is used, and a document without one ends in the throw at the end.
            foreach (XmlNode node in document.ChildNodes)
            {
                if (node.Name.Equals(XmlNodeLanguage, StringComparison.Ordinal))
                {
                    try
                    {
                        return FromXml(node, loadContent);
                    }
                    catch (ArgumentException e)
                    {
                        // An ArgumentException raised while reading the node, including a
                        // duplicate item code, is reported as an invalid language file.
                        throw new LanguageException(LanguageExceptionResources.invalidLanguageFile, e);
                    }
                }
            }

            throw new LanguageException(LanguageExceptionResources.invalidLanguageFile);
        }

        /// <summary>
        /// Gets the language from an XML node which specifies the language name and all translation equivalents.
        /// </summary>
        /// <param name="node">The XML node to load from.</param>
        /// <param name="loadContent">Pass <c>true</c> to load all translation equivalents, <c>false</c> to ignore equivalents.</param>
        /// <returns>The language stored in the XML node.</returns>
        public static Language FromXml(XmlNode node, bool loadContent)
        {
            Checks.CheckNotNull(node, "node");
            Checks.CheckEqual<string>(node.Name, Language.XmlNodeLanguage, "node", Resource.TheNameOfTheXmlNodeIsNotMatchingTheRequired);
            // The Language node must carry exactly one attribute, and it must be "name"; any extra
            // attribute rejects the file.
            Checks.CheckTrue(node.Attributes.Count == 1, Resource.TheXmlNodeWasNotExpectedToHaveMoreThanOneAttribute);
            Checks.CheckEqual<string>(node.Attributes[0].Name, XmlAttributeName, Resource.NodeIsNotNamedName, Resource.ExpectedTheOnlyNodeToBeNamedNameButFoundThatThisOneWasNamedName);
            // The name is normalized before the table lookup, so the stored name is the normalized
            // form, not the raw attribute.
            string languageName = LanguageItem.NormalizeLanguageName(node.Attributes[0].Value);
            if (!LanguageTable.ContainsLanguageItem(languageName))
            {
                throw new LanguageException(string.Format(CultureInfo.CurrentCulture, Resource.LanguageNameIsNotOneOfTheKnown, languageName));
            }

            Language language = new Language(languageName);

            // With loadContent false only the name is read and Equivalents stays empty, which is
            // enough to list the available languages.
            if (loadContent)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    // Children that are not TranslationItem elements are skipped rather than
                    // rejected.
                    if (child.Name.Equals(TranslationItemBase.XmlNodeItem, StringComparison.Ordinal))
                    {
                        TranslationItemEquivalent ti = TranslationItemEquivalent.FromXml(child);
                        // Add throws ArgumentException when a code appears twice in the file.
                        language.equivalents.Add(ti.Code, ti.Text);
                    }
                }
            }

            return language;
        }

        /// <summary>
        /// Gets the language filename from a prefix and a language name.
        /// </summary>
        /// <param name="prefix">The prefix. Useful when storing stuff in a Language resource directory.</param>
        /// <param name="name">The name of the language.</param>
        /// <returns>A new filename.</returns>
        public static string GetLanguageFilename(string prefix, string name)
        {
            Checks.CheckString(prefix, "prefix");
            LanguageTable.CheckLanguageName(name);

            // Produces "prefix.name" followed by the extension. TryGetLanguageNameFromFilename can
            // only read the name back when neither prefix nor name contains a dot.
            return prefix + "." + name + Languages.LanguageLoader.LanguageFilenameExtension;
        }

        /// <summary>
        /// Tries to get name of language from a path (i.e. directory and/or filename) that complies with our naming rules.
        /// </summary>
        /// <param name="path">The path to the language including the name of the language.</param>
        /// <param name="name">Out. The name of the language. If the language could not be established by the path, then the name param will be <c>null</c>.</param>
        /// <returns></returns>
        public static bool TryGetLanguageNameFromFilename(string path, out string name)
        {
            Checks.CheckPath(path, "path");

            // Directory and extension are dropped, so "dir/App.name.ext" leaves "App.name" and
            // splits into "App" and "name".
            string filename = Path.GetFileNameWithoutExtension(path);
            string[] parts = filename.Split('.');
            // Exactly one dot must remain: a bare name with no prefix, or a prefix with its own
            // dot, gives a part count other than 2.
            if (parts.Length != 2)
            {
                name = null;
                return false;
            }

            name = LanguageItem.NormalizeLanguageName(parts[parts.Length - 1]);
            // The name is kept only if it is a known language; every false return leaves it null.
            if (!LanguageTable.ContainsLanguageItem(name))
            {
                name = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="T:System.Object"/>.</param>
        /// <returns>
        /// true if the specified object is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            Language language = obj as Language;
            if (language == null)
            {
                return false;
            }

            // Equality and hash use only the name, compared ordinally. Two instances with
            // different equivalents are equal, which Translation.AddLanguage relies on to refuse
            // duplicates.
            return Name.Equals(language.Name);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// Saves the Language to a xml file.
        /// </summary>
        /// <param name="path">The path to the xml file to save.</param>
        public void Save(string path)
        {
            Checks.CheckPath(path, "path");

            XmlTextWriter writer = null;

            try
            {
                // The finally block flushes and closes the writer even when writing throws, so the
                // file handle is always released once opened.
                writer = new XmlTextWriter(path, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;

                writer.WriteStartDocument();
                ToXml(writer);
                writer.WriteEndDocument();
            }
            catch (UnauthorizedAccessException e)
            {
                throw e;
            }
            catch (DirectoryNotFoundException e)
            {
                throw e;
            }
            catch (IOException e)
            {
                throw e;
            }
            catch (System.Security.SecurityException e)
            {
                throw e;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Writes this Language to XML.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");

            writer.WriteStartElement(XmlNodeLanguage);
            // Name is the only attribute written, matching the single-attribute rule in FromXml.
            writer.WriteAttributeString(XmlAttributeName, Name);

            foreach (KeyValuePair<ulong, string> dictionaryItem in Equivalents)
            {
                ulong code = dictionaryItem.Key;
                string text = dictionaryItem.Value;

                TranslationItemEquivalent translationItem = new TranslationItemEquivalent(code, text);
                translationItem.ToXml(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Translates the Text property of specified Control and all of its child controls using this language.
        /// </summary>
        /// <param name="control">The Control whose child controls to translate.</param>
        public void Translate(Control control)
        {
            // The top control's Name becomes the group for the whole tree; nested controls are
            // looked up in that group, not under their own names.
            Translate(control, control.Name);
        }

        /// <summary>
        /// Translates the Text property of specified Control and all of its child controls using this language.
        /// </summary>
        /// <param name="control">The Control whose child controls to translate.</param>
        /// <param name="groupName">Name of the translation group to use.</param>
        public void Translate(Control control, string groupName)
        {
            Checks.CheckNotNull(control, "control");
            Checks.CheckString(groupName, "groupName");
            
            //translate the children
            foreach (Control child in control.Controls)
            {
                Translate(child, groupName);
            }

            //translate the Text property of this control
            //handle special cases

            ITranslatable translatable = control as ITranslatable;
            if (translatable != null)
            {
                translatable.Translate(groupName);
                return;
            }

            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                // The check looks only at the first item. A combo whose first item is not a string
                // is left untouched, even if later items are strings.
                if (combo.Items.Count == 0 || !(combo.Items[0] is string))
                {
                    return;
                }

                // SelectedIndex is saved before the items are cleared and rebuilt, then restored.
                // BeginUpdate/EndUpdate keep the list from redrawing for each change.
                combo.BeginUpdate();

                int selectedIndex = combo.SelectedIndex;
                System.Collections.ArrayList items = new System.Collections.ArrayList();

                foreach (object combo_item in combo.Items)
                {
                    string s = combo_item as string;
                    if (s != null)
                    {
                        items.Add(Translate(s, groupName));
                    }
                    else
                    {
                        // Non-string items keep their position, so the saved index still points at
                        // the same entry.
                        items.Add(combo_item);
                    }
                }

                combo.Items.Clear();
                combo.Items.AddRange((object[])items.ToArray(typeof(object)));
                combo.SelectedIndex = selectedIndex;

                combo.EndUpdate();

                return;
            }

            ListView listView = control as ListView;
            if (listView != null)
            {
                foreach (ColumnHeader column in listView.Columns)
                {
                    // Only column headers are translated. Item texts and the ListView's own Text
                    // are left as they are.
                    column.Text = Translate(column.Text, groupName);
                }

                return;
            }

            TabControl tabControl = control as TabControl;
            if (tabControl != null)
            {
                // Only the tab captions are set here; the pages' contents were handled by the
                // child loop above.
                foreach (TabPage page in tabControl.TabPages)
                {
                    page.Text = Translate(page.Text, groupName);
                }

                return;
            }

            ToolStrip toolStrip = control as ToolStrip;
            if (toolStrip != null)
            {
                foreach (ToolStripItem tsi in toolStrip.Items)
                {
                    ToolStripControlHost tsitem = tsi as ToolStripControlHost;
                    if (tsitem != null)
                    {
                        // A hosted control goes through the full control rules, including the
                        // special cases above.
                        Translate(tsitem.Control, groupName);
                    }
                    else
                    {
                        // The guards keep a null text or tooltip away from Translate(string),
                        // whose null check would reject it.
                        if (!string.IsNullOrEmpty(tsi.Text))
                        {
                            tsi.Text = Translate(tsi.Text, groupName);
                        }
                        if (!string.IsNullOrEmpty(tsi.ToolTipText))
                        {
                            tsi.ToolTipText = Translate(tsi.ToolTipText, groupName);
                        }
                    }
                }
                return;
            }

            //default behavior
            control.Text = Translate(control.Text, groupName);
        }

        /// <summary>
        /// Translates the specified text.
        /// </summary>
        /// <param name="text">The text to translate.</param>
        /// <param name="groupName">Name of the group to translate.</param>
        /// <returns>The translated string.</returns>
        public string Translate(string text, string groupName)
        {
            Checks.CheckNotNull(text, "text");
            Checks.CheckString(groupName, "groupName");
            
            // Empty text returns before GetCode, which checks its text argument.
            if (text.Length == 0)
            {
                return text;
            }

            string translatedText;

            // The key is built from the same "group.text" hash as TranslationItemSource.Code. A
            // miss returns the input unchanged, so untranslated strings pass through as they are.
            if(!this.equivalents.TryGetValue(TranslationItemSource.GetCode(text, groupName), out translatedText))
            {
                translatedText = text;
            }

            return translatedText;
        }
    }
}
