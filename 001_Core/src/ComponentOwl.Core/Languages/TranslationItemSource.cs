using System.Xml;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Class representing a node as found in a Translation file
    /// </summary>
    public sealed class TranslationItemSource : TranslationItemBase
    {
        /// <summary>
        /// "once removed" parent, the one directly above the item
        /// </summary>
        private readonly TranslationGroup parent;

        /// <summary>
        /// Gets the code as an unsigned hash calculated from the text and the parent name.
        /// </summary>
        /// <value>The code.</value>
        public override ulong Code
        {
            // The code is not stored. It is recomputed on each read from the text and the parent's
            // name, both readonly, so it never changes.
            get { return GetCode(Text, parent.Name); }
        }

        /// <summary>
        /// initialize
        /// </summary>
        /// <param name="parent">parent, the one directly above the item</param>
        /// <param name="text">text content of the node</param>
        public TranslationItemSource(TranslationGroup parent, string text)
            : base(text)
        {
            Checks.CheckNotNull(parent, "parent");
            this.parent = parent;
        }
        
        /// <summary>
        /// construct from node
        /// </summary>
        /// <param name="group">parent, the one directly above the item</param>
        /// <param name="node">node from xml</param>
        /// <returns>new item</returns>
        public static TranslationItemSource FromXml(TranslationGroup group, XmlNode node)
        {
            Checks.CheckNotNull(group, Resource.ParentIsMissing);
            Checks.CheckNotNull(node,"node");
            Checks.CheckEqual<string>(node.Name, TranslationItemBase.XmlNodeItem,"node", Resource.TheNameOfTheXmlNodeIsNotMatchingTheRequired);
            // A source item carries only "text"; the code is derived, never read from the file.
            Checks.CheckTrue(node.Attributes.Count == 1, Resource.TheXmlNodeWasNotExpectedToHaveMoreThanOneAttribute);
            Checks.CheckEqual<string>(node.Attributes[0].Name, XmlAttributeText, Resource.NodeIsNotNamedText, Resource.ForTheItemAtTheVeryLeastTheTextAttributeIsMandatory);

            string text = node.Attributes[0].Value;
            
            if(text.Length == 0)
            {
                throw new LanguageException(Resource.XmlAttributeTextWasEmpty);
            }

            return new TranslationItemSource(group, text);
        }

        /// <summary>
        /// Converts some text and a group name into a numeric code suitable
        /// as an encoded group.item reference.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <returns></returns>
        public static ulong GetCode(string text, string groupName)
        {
            Checks.CheckString(text, "text");
            Checks.CheckString(groupName, Resource.GroupNameIsMissing);
            
            // For group "MainForm" and text "Open" the hashed string is "MainForm.Open". The dot
            // is not escaped, so group "A.B" with text "C" and group "A" with text "B.C" both hash
            // "A.B.C" and share one code.
            return StringUtils.ComputeUnsignedNumericHash(groupName + "." + text);
        }

        /// <summary>
        /// write to xml
        /// </summary>
        /// <param name="writer">target writer</param>
        public override void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");
            writer.WriteStartElement(XmlNodeItem);
            // Only the text is written; the code is recomputed from the group name when the file
            // is loaded.
            writer.WriteAttributeString(XmlAttributeText, this.Text);
            writer.WriteEndElement();
        }
    }
}
