/*
 * Holds string constants for reading a command-line XML document: element and attribute names,
 * error-message formats and help-text layouts. Constants with {0}-style placeholders are composite
 * format strings, so adding or removing a placeholder changes the arguments any formatting call
 * must supply.
 */
namespace CalneDor.Core.CommandLine
{
  /// <summary>
  /// The element and attribute names of a command-line document, the parser's messages and the formats of the help text.
  /// </summary>
  internal static class Res
  {
    #region Document
    public const string CommandLineElement = "CommandLine";
    public const string ArgumentsElement = "Arguments";
    public const string ArgumentElement = "Argument";
    public const string ParameterElement = "Parameter";
    public const string NameAttribute = "name";
    public const string DescriptionAttribute = "description";
    public const string DefaultValueAttribute = "defaultValue";
    public const string ExamplesElement = "Examples";
    public const string ExampleElement = "Example";
    public const string ExampleValueElement = "Value";
    public const string ExampleDescriptionElement = "Description";
    public const string NotesElement = "Notes";
    public const string NoteElement = "Note";
    /// <summary>
    /// Joins two element names into a child path; for example, ArgumentsElement and ArgumentElement
    /// give "Arguments/Argument".
    /// </summary>
    public const string DocXPath = "{0}/{1}";
    #endregion

    #region Messages
    public const string DocRootUnloadable = "The command-line document is not a valid XML document.";
    public const string InvalidCommandLineDoc = "The command-line document has no '{0}' root element.";
    public const string DupCommandLineArgument = "Duplicate argument '{0}'.";
    public const string MissExampleElements = "Element '{0}' has no '{1}' element.";
    public const string MissGenericElementValue = "Element '{0}' is empty.";
    /// <summary>
    /// Takes the attribute name first and the element name second, which is the reverse of
    /// MissAttributeValue's order.
    /// </summary>
    public const string MissAttribute = "Attribute '{0}' not defined in element '{1}'.";
    public const string MissAttributeValue = "Element '{0}' contains attribute '{1}' with empty text.";
    public const string DupParameter = "Duplicate parameter '{0}' in argument '{1}'.";
    public const string DupParameterValue = "Duplicate parameter value '{0}'.";
    public const string UnmatchedDoubleQuotes = "The command line has an unmatched double quote.";
    #endregion

    #region Help text
    public const string InputPathsWildCard = "*";
    /// <summary>
    /// A literal marker to be found in text, not a format placeholder.
    /// </summary>
    public const string ApplCopyrightTimeMask = "%YEAR%";
    public const string UsageLogo1 = "{0} {1}";
    public const string InfoShowArgs = "Arguments:";
    /// <summary>
    /// Two spaces of indentation; the formats below put four spaces between a value and its
    /// description.
    /// </summary>
    public const string InfoShowArgsDoc = "  ";
    public const string InfoShowArgsDocArgs = " {0}";
    public const string InfoShowArgsDocArgsDesc = "{0}    {1}";
    /// <summary>
    /// Formatting with "  " and "5" gives "      Default: 5".
    /// </summary>
    public const string InfoShowArgsDocArgsNote = "{0}    Default: {1}";
    public const string InfoDefParam = "value";
    public const string InfoShowEx = "Examples:";
    /// <summary>
    /// Takes three placeholders, unlike the other help formats, which take at most two.
    /// </summary>
    public const string InfoShowExDoc = "{0}{1} {2}";
    public const string InfoShowExDocExDesc = "{0}    {1}";
    public const string InfoShowNotes = "Notes:";
    #endregion
  }
}
