/*
 * Holds constant texts for errors found while reading language and translation files. Most entries
 * are full sentences, two hold a parameter name rather than a sentence, and two are format strings
 * with a {0} slot.
 */
namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// The messages of the language and translation files.
    /// </summary>
    internal static class Resource
    {
        public const string ExpectedTheOnlyNodeToBeNamedNameButFoundThatThisOneWasNamedName = "Expected the only attribute to be named 'name'.";
        public const string ForTheItemAtTheVeryLeastTheCodeAttributeIsMandatory = "The item must have the 'code' attribute.";
        public const string ForTheItemAtTheVeryLeastTheTextAttributeIsMandatory = "The item must have the 'text' attribute.";
        /// <summary>
        /// Holds the parameter name groupName rather than a message sentence.
        /// </summary>
        public const string GroupNameIsMissing = "groupName";
        public const string InvalidKnowledgeBaseFile = "The file is not a valid translation file.";
        /// <summary>
        /// Message for adding a language that is already present.
        /// </summary>
        public const string LanguageAlreadyAdded = "The language has already been added.";
        /// <summary>
        /// Format string: {0} takes the language name, so callers must pass it through
        /// string.Format or the braces appear literally in the message.
        /// </summary>
        public const string LanguageNameIsNotOneOfTheKnown = "The language name '{0}' is not one of the known languages.";
        public const string NodeIsNotNamedCode = "The attribute is not named 'code'.";
        public const string NodeIsNotNamedName = "The attribute is not named 'name'.";
        public const string NodeIsNotNamedText = "The attribute is not named 'text'.";
        /// <summary>
        /// Holds the parameter name parent rather than a message sentence.
        /// </summary>
        public const string ParentIsMissing = "parent";
        public const string TheNameOfTheXmlNodeIsNotMatchingTheRequired = "The name of the XML node does not match the required one.";
        /// <summary>
        /// Despite the wording of the name, the text requires exactly one attribute.
        /// </summary>
        public const string TheXmlNodeWasNotExpectedToHaveMoreThanOneAttribute = "The XML node must have exactly one attribute.";
        /// <summary>
        /// Format string whose {0} takes the text that failed to parse as a code.
        /// </summary>
        public const string UlongParseLhsFailed = "'{0}' is not a valid code.";
        public const string XmlAttributeNameWasEmpty = "The 'name' attribute is empty.";
        public const string XmlAttributeTextWasEmpty = "The 'text' attribute is empty.";
    }
}
