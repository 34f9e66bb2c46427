using System.Xml;
using System.Globalization;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Class representing a node as found in a Language file
    /// </summary>
    public sealed class TranslationItemEquivalent : TranslationItemBase
    {
        /// <summary>
        /// construct from node
        /// </summary>
        /// <param name="node">node from xml</param>
        /// <returns>new item</returns>
        public static TranslationItemEquivalent FromXml(XmlNode node)
        {
            Checks.CheckNotNull(node, "node");
            Checks.CheckEqual<string>(node.Name, TranslationItemBase.XmlNodeItem, "node", Resource.TheNameOfTheXmlNodeIsNotMatchingTheRequired);
            // The item needs exactly two attributes, checked by position. "code" must come first
            // and "text" second, and the reverse order is rejected.
            Checks.CheckTrue(node.Attributes.Count == 2, Resource.TheXmlNodeWasNotExpectedToHaveMoreThanOneAttribute);
            Checks.CheckEqual<string>(node.Attributes[0].Name, XmlAttributeCode, Resource.NodeIsNotNamedCode, Resource.ForTheItemAtTheVeryLeastTheCodeAttributeIsMandatory);
            Checks.CheckEqual<string>(node.Attributes[1].Name, XmlAttributeText, Resource.NodeIsNotNamedText, Resource.ForTheItemAtTheVeryLeastTheTextAttributeIsMandatory);

            string lhsUnconvertedCode = node.Attributes[0].Value;
            string text = node.Attributes[1].Value;

            ulong code;
            // A negative value or one above ulong.MaxValue fails to parse, and the raw attribute
            // text is put in the message.
            if(!ulong.TryParse(lhsUnconvertedCode, out code))
            {
                throw new LanguageException(string.Format(CultureInfo.CurrentCulture, Resource.UlongParseLhsFailed, lhsUnconvertedCode));
            }
            
            // An empty translation is rejected. An untranslated string is expressed by leaving its
            // item out.
            if(text.Length == 0)
            {
                throw new LanguageException(Resource.XmlAttributeTextWasEmpty);
            }

            return new TranslationItemEquivalent(code, text);
        }

        /// <summary>
        /// The code of the source item this equivalent translates.
        /// </summary>
        private readonly ulong code;

        /// <summary>
        /// Gets the code.
        /// </summary>
        /// <value>The code.</value>
        public override ulong Code
        {
            get { return this.code; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TranslationItemEquivalent"/> class.
        /// </summary>
        /// <param name="lhsCode">The code.</param>
        /// <param name="rhs">The translated text.</param>
        public TranslationItemEquivalent(ulong lhsCode, string rhs)
            : base(rhs)
        {
            Checks.CheckString(rhs, "rhs");
            code = lhsCode;
        }

        /// <summary>
        /// write to xml
        /// </summary>
        /// <param name="writer">target writer</param>
        public override void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");
            writer.WriteStartElement(XmlNodeItem);
            // The code is written with the invariant culture so that FromXml's parse reads back
            // the same number.
            writer.WriteAttributeString(XmlAttributeCode, Code.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(XmlAttributeText, this.Text);
            writer.WriteEndElement();
        }
    }
}
