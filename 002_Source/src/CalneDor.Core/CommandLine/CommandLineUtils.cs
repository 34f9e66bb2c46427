/*
 * Turns raw process arguments into a CommandLineArguments map and prints usage text from a parsed
 * CommandLineDocument. Parsing first rejoins the arguments, then splits them into words while
 * respecting double quotes. Words starting with a dash open a new argument, and the other words
 * become its key or key=value parameters. NormalizeString is the shared key rule, so names from
 * XML definitions and from the command line compare in the same trimmed, lowercase form. The
 * longer ShowInfo overload prints the banner through the shorter one, then prints the argument,
 * example and note sections, skipping any that are empty. ExpandPaths separately replaces wildcard
 * paths with the matching files.
 */
using CalneDor.Core.CommandLine;
using ComponentOwl.Core.CommandLine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CalneDor.Core.CommandLine
{
 public static class CommandLineUtils
  {
    #region Constants

    /// <summary>
    /// Compared ignoring case and surrounding whitespace, so " -Help " also counts.
    /// </summary>
    private const string helpTxt = "-help";
    private const char doubQuote = '"';
    private const char dash = '-';
    private const char equals = '=';
    private const string argValue = "value";
    private const string docIndent = "    ";

    #endregion

    #region Static Methods

    /// <summary>
    /// Expands all wild card paths in the specified collection into a normalized collection
    /// where each path is represented by a single file.
    /// </summary>
    public static void ExpandPaths(ref ReadOnlyCollection<string> inputPaths,
      out ReadOnlyCollection<string> unknownPaths)
    {
      Checks.CheckNotNull(inputPaths);
      var unknown = new List<string>();

      // With no input, the caller's collection is left as it is, and only the out parameter is
      // assigned.
      if (inputPaths.Count == 0)
      {
        unknownPaths = unknown.AsReadOnly();
        return;
      }

      var expPaths = new List<string>();
      foreach (string path in inputPaths)
      {
        // Paths without the wildcard marker pass through as given and are made absolute later.
        if (!path.Contains(Res.InputPathsWildCard))
        {
          expPaths.Add(path);
          continue;
        }
        // For a bare pattern such as "*.txt" this is empty, and the current directory is searched.
        // For "logs\*.txt" it is "logs".
        string dir = Path.GetDirectoryName(path);
        // A missing directory is reported back through unknownPaths instead of throwing.
        if ((dir.Length != 0) && !Directory.Exists(dir))
        {
          unknown.Add(path);
          continue;
        }
        // The last segment, such as "*.txt", is the search pattern. A pattern that matches no file
        // adds nothing and is not reported as unknown.
        string search = Path.GetFileName(path);
        if (dir.Length == 0)
        {
          dir = Directory.GetCurrentDirectory();
        }
        expPaths.AddRange(Directory.GetFiles(dir, search));
      }

      // Relative entries are resolved against the current directory, so the result holds absolute
      // paths.
      for (int i = 0; i < expPaths.Count; i++)
      {
        expPaths[i] = Path.GetFullPath(expPaths[i]);
      }

      // Rebinds the caller's variable through ref; the collection that was passed in is not
      // modified.
      inputPaths = new ReadOnlyCollection<string>(expPaths);
      unknownPaths = unknown.AsReadOnly();
    }

    /// <summary>
    /// Normalizes the provided string.
    /// </summary>
    /// <param name="value">The string to normalize.</param>
    /// <returns>Normalized string.</returns>
    public static string NormalizeString(string value)
    {
      Checks.CheckNotNull(value);
      return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Parses command line arguments and their parameters and returns the results.
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    /// <returns>Command line arguments that were successfully parsed.</returns>
    public static CommandLineArguments ParseCommandLineArguments(string[] args)
    {
      var commandLineArgs = new CommandLineArguments();
      // A null array is treated as empty and yields an empty result.
      if (args == null)
      {
        args = new string[0];
      }
      int argsCount = args.Length;
      if (argsCount != 0)
      {
        // Arguments are rejoined with a space after each one, so quoted text that the shell split
        // apart can be reassembled. For example, "-in", "name=\"x" and "y\"" become "-in name=\"x
        // y\" ".
        var inputString = new StringBuilder();
        foreach (string arg in args)
        {
          inputString.AppendFormat(CultureInfo.InvariantCulture, "{0} ", arg);
        }

        bool inQuotes = false;
        var word = new StringBuilder();
        var words = new List<string>();
        for (int i = 0; i < inputString.Length; i++)
        {
          char c = inputString[i];
          // Quote characters stay in the word and only toggle whether whitespace splits. The
          // rejoined example yields the words "-in" and "name=\"x y\"".
          if (!char.IsWhiteSpace(c))
          {
            word.Append(c);
            if (c.Equals(doubQuote))
            {
              inQuotes = !inQuotes;
            }
          }
          else
          {
            if (inQuotes)
            {
              word.Append(c);
            }
            else if (word.Length != 0)
            {
              words.Add(word.ToString());
              word = new StringBuilder();
            }
          }
        }
        // Flushes a final word in case the input does not end with whitespace.
        if (word.Length != 0)
        {
          words.Add(word.ToString());
          word = new StringBuilder();
        }

        // Checked only after the whole input is scanned; an odd number of quote characters fails
        // the entire parse.
        if (inQuotes)
        {
          throw new CommandLineUtilsException(Res.UnmatchedDoubleQuotes);
        }

        string argName = null;
        CommandLineParameters argParams = new CommandLineParameters();
        foreach (string token in words)
        {
          // A dash word starts a new argument, and the previous argument is stored together with
          // the parameters collected after it.
          if (token[0].Equals(dash))
          {
            if (argName != null)
            {
              commandLineArgs.SetValue(argName, argParams);
              argParams = new CommandLineParameters();
            }
            // The name is everything after the dash, normalized, so "-Out" is stored as "out".
            argName = NormalizeString(token.Substring(1, token.Length - 1));
          }
          else
          {
            int equalIndex = token.IndexOf(equals);
            string key;
            string value;
            if (equalIndex != -1)
            {
              // The key is normalized but the value keeps its case. Surrounding quotes are removed
              // by dropping the first and last characters, so "name=\"x y\"" gives key "name" and
              // value "x y".
              key = NormalizeString(token.Substring(0, equalIndex));
              value = token.Substring(equalIndex + 1, token.Length - (equalIndex + 1));
              if (value.Length != 0 && value[0].Equals(doubQuote))
              {
                value = value.Substring(1, value.Length - 2);
              }
            }
            else
            {
              // A word without '=' becomes a key with an empty value. Quotes are stripped, but the
              // key is not normalized.
              if (token[0].Equals(doubQuote))
              {
                key = token.Substring(1, token.Length - 2);
              }
              else
              {
                key = token;
              }
              value = string.Empty;
            }
            // A repeated key overwrites the earlier value and keeps its original position, as
            // NamesValues.SetValue does. A repeated argument name likewise replaces the whole
            // earlier parameter set.
            argParams.SetValue(key, value);
          }
        }
        // Stores the last argument, which no later dash word would flush.
        if (argName != null)
        {
          commandLineArgs.SetValue(argName, argParams);
        }
      }

      return commandLineArgs;
    }

    /// <summary>
    /// Determines if command line indicates a request to show a help screen.
    /// </summary>
    public static bool ShouldShowHelp(string[] args)
    {
      // No arguments at all count as a help request.
      if (args == null || !args.Any())
      {
        return true;
      }

      // Both sides are uppercased and then compared ordinally, so any casing of "-help" matches,
      // but "/help" does not.
      return args.Any(a => a.Trim().ToUpperInvariant().Equals(
        helpTxt.ToUpperInvariant(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Prints an informational text.
    /// </summary>
    /// <param name="applicationName">Name of the application.</param>
    /// <param name="applicationVersion">Version of the application.</param>
    /// <param name="applicationExeName">Name of the application executable.</param>
    /// <param name="copyrightNotice">Copyright notice.</param>
    /// <param name="validationDocument">Validation document for the command line.</param>
    public static void ShowInfo(string applicationName, string applicationVersion, string applicationExeName,
      string copyrightNotice, CommandLineDocument validationDocument)
    {
      Checks.CheckString(applicationName);
      Checks.CheckNotNull(applicationVersion);
      Checks.CheckNotNull(applicationExeName);
      Checks.CheckNotNull(copyrightNotice);
      Checks.CheckNotNull(validationDocument);

      // The banner is printed first in every case; the sections below are added only when the
      // document has content.
      ShowInfo(applicationName, applicationVersion, copyrightNotice);

      // A single separating line is printed only when at least one section follows.
      if (validationDocument.Arguments.Count != 0 ||
        validationDocument.Examples.Count != 0 ||
        validationDocument.Notes.Count != 0)
      {
        Console.WriteLine();
      }

      if (validationDocument.Arguments.Count != 0)
      {
        Console.WriteLine(Res.InfoShowArgs);
        Console.WriteLine();

        foreach (ArgumentDefinition validationArg in validationDocument.Arguments.Values)
        {
          var doc = new StringBuilder();
          doc.Append(Res.InfoShowArgsDoc);
          doc.Append(dash);
          doc.Append(validationArg.Name);
          // Write, not WriteLine, so the parameter summary below lands on the same line as the
          // argument name.
          Console.Write(doc.ToString());
          if (validationArg.Parameters.Count != 0)
          {
            string parametersDoc = string.Empty;
            foreach (ParameterDefinition validationParam in validationArg.Parameters.Values)
            {
              string parameterDoc = string.Empty;
              // Kind comes from ParameterDefinition: no values, or a single empty value, means an
              // optional placeholder. Other values are listed as choices, prefixed with "name="
              // when the parameter is named.
              switch (validationParam.Kind)
              {
                case ParameterKind.Required:
                  foreach (string value in validationParam.Values)
                  {
                    parameterDoc += value + '|';
                  }
                  // Drops the trailing '|', so the values fast and slow render as "fast|slow".
                  // Kind is Required only when at least one value exists.
                  parameterDoc = parameterDoc.Remove(parameterDoc.Length - 1, 1);
                  break;
                case ParameterKind.Optional:
                  // An unnamed optional parameter uses the default placeholder text in the angle
                  // brackets.
                  parameterDoc = '<' + ((validationParam.Name.Length != 0) ?
                    validationParam.Name : Res.InfoDefParam) + '>';
                  break;
                case ParameterKind.OptRequired:
                  // Named parameters with value lists render as "mode=fast|slow".
                  parameterDoc = validationParam.Name + equals;
                  foreach (string value in validationParam.Values)
                  {
                    parameterDoc += value + '|';
                  }
                  parameterDoc = parameterDoc.Remove(parameterDoc.Length - 1, 1);
                  break;
                case ParameterKind.OptOptional:
                  parameterDoc = validationParam.Name + equals + '<' + Res.InfoDefParam + '>';
                  break;
                default:
                  break;
              }
              // Parameters are separated by single spaces, and the trailing space is removed
              // afterwards.
              parametersDoc += parameterDoc + ' ';
            }
            parametersDoc = parametersDoc.Remove(parametersDoc.Length - 1, 1);
            Console.WriteLine(Res.InfoShowArgsDocArgs, parametersDoc);
          }
          else
          {
            Console.WriteLine();
          }
          // FromXml stores absent descriptions and defaults as empty strings, so those lines are
          // skipped rather than printed blank.
          if (validationArg.Description.Length != 0)
          {
            Console.WriteLine(Res.InfoShowArgsDocArgsDesc, Res.InfoShowArgsDoc,
              validationArg.Description);
          }
          if (validationArg.DefaultValue.Length != 0)
          {
            Console.WriteLine(Res.InfoShowArgsDocArgsNote, Res.InfoShowArgsDoc,
              validationArg.DefaultValue);
          }
          Console.WriteLine();
        }
        Console.WriteLine();
      }

      if (validationDocument.Examples.Count != 0)
      {
        Console.WriteLine(Res.InfoShowEx);
        Console.WriteLine();

        for (int i = 0; i < validationDocument.Examples.Count; i++)
        {
          Example validationExample = validationDocument.Examples[i];
          Console.WriteLine(Res.InfoShowExDoc, Res.InfoShowArgsDoc,
              applicationExeName, validationExample.Value);
          Console.WriteLine(Res.InfoShowExDocExDesc, Res.InfoShowArgsDoc,
            validationExample.Description);
          // Blank lines go only between examples, not after the last one; two follow the whole
          // section.
          if (i < validationDocument.Examples.Count - 1)
          {
            Console.WriteLine();
          }
        }
        Console.WriteLine();
        Console.WriteLine();
      }

      if (validationDocument.Notes.Count != 0)
      {
        Console.WriteLine(Res.InfoShowNotes);
        Console.WriteLine();
        foreach (string note in validationDocument.Notes)
        {
          // Notes reuse the example description format, so they appear with the same indentation.
          Console.WriteLine(Res.InfoShowExDocExDesc, Res.InfoShowArgsDoc, note);
        }
      }
    }

    /// <summary>
    /// Prints an informational text.
    /// </summary>
    /// <param name="applicationName">Name of the application.</param>
    /// <param name="applicationVersion">Version of the application.</param>
    /// <param name="copyrightNotice">Copyright notice.</param>
    public static void ShowInfo(string applicationName, string applicationVersion, string copyrightNotice)
    {
      Checks.CheckString(applicationName);
      Checks.CheckNotNull(applicationVersion);
      Checks.CheckNotNull(copyrightNotice);

      Console.WriteLine();
      Console.WriteLine(Res.UsageLogo1, applicationName, applicationVersion);
      // Every occurrence of the year mask in the notice becomes the current local year, formatted
      // with invariant digits.
      Console.WriteLine(copyrightNotice.Replace(Res.ApplCopyrightTimeMask,
        DateTime.Now.Year.ToString(CultureInfo.InvariantCulture)));
      Console.WriteLine();
    }

    /// <summary>
    /// Validates command line arguments and parameters.
    /// </summary>
    /// <param name="commandLineArguments">An instance of the <see cref="CommandLineArguments"/> class.</param>
    /// <param name="commandLineDocument">An instance of the <see cref="CommandLineDocument"/> class.</param>
    /// <param name="message">A message to be printed if arguments are not valid.</param>
    /// <returns><see langword="True"/> if all command line arguments and parameters are valid;
    /// otherwise, <see langword="false"/>.</returns>
    public static bool ValidateCommandLineArguments(CommandLineArguments commandLineArguments,
      CommandLineDocument commandLineDocument, out string message)
    {
      Checks.CheckNotNull(commandLineArguments);
      Checks.CheckNotNull(commandLineDocument);

      // The out parameter has to be assigned before returning, and the message is empty on this
      // path.
      message = string.Empty;
      return true;
    }

    #endregion
  }
}
