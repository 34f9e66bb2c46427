using CalneDor.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;

namespace CalneDor.Core.CommandLine
{
  /// <summary>
  /// Represents a document that contains a textual description of a command line.
  /// </summary>
  /// <remarks>
  /// This class is thread-agnostic and is safe for multi-threaded operations.</remarks>
  public sealed class CommandLineDocument
  {
    #region Constants

    private const string rootElement = "CommandLine";
    private const string argumentsElement = "Arguments";
    private const string exampleElement = "Example";
    private const string examplesElement = "Examples";
    private const string exampleValueElement = "Value";
    private const string exampleDescriptionElement = "Description";
    private const string notesElement = "Notes";
    private const string noteElement = "Note";

    #endregion

    #region Data Members

    private readonly Dictionary<string, ArgumentDefinition> args;
    private readonly ReadOnlyCollection<Example> examples;
    private readonly ReadOnlyCollection<string> notes;

    #endregion

    #region Internal Properties

    /// <summary>
    /// Gets a collection of arguments.
    /// </summary>
    /// <value>Collection of arguments.</value>
    internal Dictionary<string, ArgumentDefinition> Arguments
    {
      get { return this.args; }
    }

    /// <summary>
    /// Gets a collection of examples.
    /// </summary>
    /// <value>Collection of examples.</value>
    internal ReadOnlyCollection<Example> Examples
    {
      get { return this.examples; }
    }

    /// <summary>
    /// Gets a collection of notes.
    /// </summary>
    /// <value>Collection of notes.</value>
    internal ReadOnlyCollection<string> Notes
    {
      get { return this.notes; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="CommandLineDocument"/> class
    /// with specified arguments, and notes.
    /// </summary>
    /// <param name="args">A collection of arguments.</param>
    /// <param name="examples">A collection of examples.</param>
    /// <param name="notes">A collection of notes.</param>
    private CommandLineDocument(Dictionary<string, ArgumentDefinition> args,
      ReadOnlyCollection<Example> examples, ReadOnlyCollection<string> notes)
    {
      // Only Parse creates instances, and the collections are stored as given, not copied.
      this.args = args;
      this.examples = examples;
      this.notes = notes;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Parses the specified stream containing an xml document
    /// for a command line description into a new instance of the <see cref="CommandLineDocument"/> class.
    /// </summary>
    /// <param name="stream">A stream of an xml document that represents a textual
    /// description of a command line.</param>
    /// <returns>Instance of the <see cref="CommandLineDocument"/> class
    /// that represents a textual description of a command line.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Cannot read from the specified stream.</exception>
    /// <exception cref="CommandLineUtilsException">The specified XML document is not a valid document.</exception>
    public static CommandLineDocument Parse(Stream stream)
    {
      Checks.CheckNotNull(stream);
      // A stream that cannot be read fails here, before any parsing.
      Checks.CheckTrue(stream.CanRead);

      var doc = new XmlDocument();
      // Only XmlException is wrapped in CommandLineUtilsException. Other failures while reading
      // the stream propagate unchanged.
      try
      {
        doc.Load(stream);
      }
      catch (XmlException ex)
      {
        throw new CommandLineUtilsException(Res.DocRootUnloadable, ex);
      }

      // The root is looked up by element name. Well-formed XML with a differently named root fails
      // here with its own message rather than an XML error.
      XmlNode commandLineElem = doc.SelectSingleNode(Res.CommandLineElement);
      if (commandLineElem == null)
      {
        throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
          Res.InvalidCommandLineDoc, Res.CommandLineElement));
      }

      var commandLineArgs = new Dictionary<string, ArgumentDefinition>();
      // The same path format serves arguments, examples and notes, each filled with its container
      // and item element names.
      XmlNodeList argNodeList = commandLineElem.SelectNodes(string.Format(
        CultureInfo.InvariantCulture, Res.DocXPath, Res.ArgumentsElement, Res.ArgumentElement));

      if (argNodeList != null)
      {
        foreach (XmlNode node in argNodeList)
        {
          ArgumentDefinition validationArg = ArgumentDefinition.FromXml(node);
          // Names are compared after ArgumentDefinition has normalized them, so two spellings that
          // normalize alike count as duplicates. A duplicate throws rather than letting the later
          // one win.
          if (commandLineArgs.ContainsKey(validationArg.Name))
          {
            throw new CommandLineUtilsException(string.Format(
              CultureInfo.InvariantCulture, Res.DupCommandLineArgument, validationArg.Name));
          }
          commandLineArgs.Add(validationArg.Name, validationArg);
        }
      }

      var examples = new List<Example>();
      XmlNodeList exampleNodeList = commandLineElem.SelectNodes(string.Format(
        CultureInfo.InvariantCulture, Res.DocXPath, Res.ExamplesElement, Res.ExampleElement));

      if (exampleNodeList != null)
      {
        foreach (XmlNode node in exampleNodeList)
        {
          XmlNode valueNode = node.SelectSingleNode(Res.ExampleValueElement);
          XmlNode descNode = node.SelectSingleNode(Res.ExampleDescriptionElement);

          // Value is required and a missing Description becomes empty. Checking the element before
          // its text gives each failure its own message.
          if (valueNode == null)
          {
            throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
              Res.MissExampleElements, Res.ExampleElement, Res.ExampleValueElement));
          }

          string value = valueNode.InnerText;
          string description = (descNode != null) ? descNode.InnerText : string.Empty;

          // A Value element that exists but has no text is rejected too.
          if (string.IsNullOrEmpty(value))
          {
            throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
              Res.MissGenericElementValue, Res.ExampleValueElement));
          }

          examples.Add(new Example(value, description));
        }
      }

      var notes = new List<string>();
      XmlNodeList noteNodeList = commandLineElem.SelectNodes(string.Format(
        CultureInfo.InvariantCulture, Res.DocXPath, Res.NotesElement, Res.NoteElement));

      if (noteNodeList != null)
      {
        foreach (XmlNode node in noteNodeList)
        {
          string innerText = node.InnerText;
          // Only null or empty text is tested, so a whitespace-only note passes.
          if (string.IsNullOrEmpty(innerText))
          {
            throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
              Res.MissGenericElementValue, Res.NoteElement));
          }
          notes.Add(innerText);
        }
      }

      // Examples and notes keep document order and are wrapped read-only. The argument dictionary
      // is handed out as is.
      return new CommandLineDocument(commandLineArgs, examples.AsReadOnly(), notes.AsReadOnly());
    }

    #endregion
  }
}
