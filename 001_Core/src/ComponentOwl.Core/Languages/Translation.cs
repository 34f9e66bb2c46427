using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Xml;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Class representing a node as found in a Translation file
    /// </summary>
    public sealed class Translation
    {
        /// <summary>
        /// The TranslationGroups of this Translation
        /// </summary>
        private List<TranslationGroup> groups = new List<TranslationGroup>();

        /// <summary>
        /// The list of all known languages.
        /// </summary>
        private readonly List<Language> languages = new List<Language>();

        /// <summary>
        /// Name of this node in the xml file
        /// </summary>
        public const string XmlNodeTranslation = "Translation";

        /// <summary>
        /// Gets or sets the translation groups of this translation.
        /// </summary>
        public ReadOnlyCollection<TranslationGroup> Groups
        {
            // The getter is a read-only view of the live list. The setter copies the given
            // collection, so later changes to the argument have no effect here.
            get { return groups.AsReadOnly(); }
            set
            {
                Checks.CheckNotNull(value, "value");
                groups = new List<TranslationGroup>(value);
            }
        }

        /// <summary>
        /// Gets or sets the languages of this translation.
        /// </summary>
        /// <value>The languages.</value>
        public ReadOnlyCollection<Language> Languages
        {
            get { return this.languages.AsReadOnly(); }
            set
            {
                Checks.CheckNotNull(value, "value");
                // The list is cleared first and then refilled through AddLanguage. A duplicate in
                // value throws partway, with the languages before it already added.
                this.languages.Clear();
                foreach (Language language in value)
                {
                    this.AddLanguage(language);
                }
            }
        }

        /// <summary>
        /// Loads a Translation file and returns a Translation instance matching the contents of the file.
        /// </summary>
        /// <param name="path">The path of the Translation file.</param>
        /// <returns></returns>
        public static Translation FromFile(string path)
        {
            Checks.CheckPathExists(path, "path");

            XmlDocument document = new XmlDocument();
            // Unlike Language.FromFile, load errors here reach the caller as their original
            // exception types.
            document.Load(path);

            foreach (XmlNode node in document.ChildNodes)
            {
                if (node.Name.Equals(XmlNodeTranslation, StringComparison.Ordinal))
                {
                    return FromXml(node);
                }
            }

            throw new LanguageException(Resource.InvalidKnowledgeBaseFile);
        }

        /// <summary>
        /// construct from node
        /// </summary>
        /// <param name="node">node from xml</param>
        /// <returns>new item</returns>
        public static Translation FromXml(XmlNode node)
        {
            Checks.CheckNotNull(node, "node");
            Checks.CheckEqual<string>(node.Name, Translation.XmlNodeTranslation, "node", Resource.TheNameOfTheXmlNodeIsNotMatchingTheRequired);

            Translation translation = new Translation();
            
            foreach (XmlNode child in node.ChildNodes)
            {
                // Every child, not only elements, goes to TranslationGroup.FromXml, so an XML
                // comment inside Translation fails its node-name check. Groups keep file order.
                translation.groups.Add(TranslationGroup.FromXml(child));
            }

            return translation;
        }

        /// <summary>
        /// Adds a language item.
        /// </summary>
        /// <param name="language">The language to add.</param>
        public void AddLanguage(Language language)
        {
            Checks.CheckNotNull(language, "language");
            
            //we do not want duplicates
            Checks.CheckFalse(this.languages.Contains(language), Resource.LanguageAlreadyAdded);
            
            this.languages.Add(language);
        }

        /// <summary>
        /// Saves the Translation to a xml file.
        /// </summary>
        /// <param name="path">The path of the translation xml file to save.</param>
        public void Save(string path)
        {
            Checks.CheckPath(path, "path");

            XmlTextWriter writer = null;

            try
            {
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
            catch (System.IO.DirectoryNotFoundException e)
            {
                throw e;
            }
            catch (System.IO.IOException e)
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
        /// write to xml
        /// </summary>
        /// <param name="writer">target writer</param>
        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");

            writer.WriteStartElement(XmlNodeTranslation);

            // Groups are written in list order, the order they were loaded or assigned.
            foreach (TranslationGroup group in Groups)
            {
                group.ToXml(writer);
            }

            writer.WriteEndElement();
        }
    }
}
