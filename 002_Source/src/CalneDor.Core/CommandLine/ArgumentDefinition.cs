/*
 * Builds a command line argument definition from one XML element. The name attribute is required
 * and normalized, while the description and default value attributes fall back to empty strings.
 * Each child parameter element becomes a ParameterDefinition through its own FromXml and is stored
 * under its normalized name. The constructor is private, so instances come only from FromXml and
 * always hold non-null text and a parameter dictionary. Parameters hands out that same dictionary,
 * not a copy.
 */
using CalneDor.Core;
using CalneDor.Core.CommandLine;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

/// <summary>
/// Describes a single command line argument and its parameters.
/// </summary>
internal sealed class ArgumentDefinition : CommandLineItem
{
  #region Constants

  public const string ArgumentElement = "Argument";
  private const string nameAttribute = "name";
  private const string descriptionAttribute = "description";
  private const string defaultValueAttribute = "defaultValue";

  #endregion

  #region Data Members

  private readonly string description;
  private readonly string defaultValue;
  private readonly Dictionary<string, ParameterDefinition> parameters;

  #endregion

  #region Public Properties

  /// <summary>
  /// Gets the description of the argument.
  /// </summary>
  public string Description
  {
    get { return this.description; }
  }

  /// <summary>
  /// Gets the default value of the argument.
  /// </summary>
  public string DefaultValue
  {
    get { return this.defaultValue; }
  }

  /// <summary>
  /// Gets the parameters of the argument.
  /// </summary>
  public Dictionary<string, ParameterDefinition> Parameters
  {
    get { return this.parameters; }
  }

  #endregion

  #region Constructors

  /// <summary>
  /// Reached only from FromXml, which has already replaced absent description and default
  /// attributes with empty strings before these checks run.
  /// </summary>
  private ArgumentDefinition(string name, string description, string defaultValue,
    Dictionary<string, ParameterDefinition> parameters)
    : base(name)
  {
    Checks.CheckString(name);
    Checks.CheckNotNull(description);
    Checks.CheckNotNull(defaultValue);
    Checks.CheckNotNull(parameters);

    this.description = description;
    this.defaultValue = defaultValue;
    this.parameters = parameters;
  }

  #endregion

  #region Public Methods

  /// <summary>
  /// Creates an argument description from the specified xml node.
  /// </summary>
  /// <param name="node">The xml node that describes the argument.</param>
  /// <returns>The argument description.</returns>
  public static ArgumentDefinition FromXml(XmlNode node)
  {
    Checks.CheckNotNull(node);
    // The node must itself be the argument element; the document parser passes each matched child,
    // not the containing list.
    Checks.CheckEqual(node.Name, Res.ArgumentElement);

    XmlAttribute nameAttr = node.Attributes[Res.NameAttribute];
    if (nameAttr == null)
    {
      throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
        Res.MissAttribute, Res.NameAttribute, Res.ArgumentElement));
    }
    string name = nameAttr.Value;
    // An attribute that is present but empty gets its own message, separate from a missing
    // attribute.
    if (string.IsNullOrEmpty(name))
    {
      throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
        Res.MissAttributeValue, Res.ArgumentElement, Res.NameAttribute));
    }
    // Trimmed and lowercased, so " Out " becomes "out", which matches what the command line parser
    // produces for "-OUT".
    name = CommandLineUtils.NormalizeString(name);

    XmlAttribute descAttr = node.Attributes[Res.DescriptionAttribute];
    string description = (descAttr != null) ? descAttr.Value : string.Empty;

    XmlAttribute defaultAttr = node.Attributes[Res.DefaultValueAttribute];
    string defaultValue = (defaultAttr != null) ? defaultAttr.Value : string.Empty;

    var parameters = new Dictionary<string, ParameterDefinition>();
    // A relative name selects only direct child elements of this argument.
    XmlNodeList paramNodeList = node.SelectNodes(Res.ParameterElement);
    if (paramNodeList != null)
    {
      foreach (XmlNode paramNode in paramNodeList)
      {
        ParameterDefinition parameter = ParameterDefinition.FromXml(paramNode);
        // Keys are the normalized parameter names, and unnamed parameters all get the empty
        // string, so a second unnamed parameter under one argument throws here.
        if (parameters.ContainsKey(parameter.Name))
        {
          throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
            Res.DupParameter, parameter.Name, name));
        }
        parameters.Add(parameter.Name, parameter);
      }
    }

    return new ArgumentDefinition(name, description, defaultValue, parameters);
  }

  #endregion
}
