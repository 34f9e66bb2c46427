using CalneDor.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.CommandLine;
using CalneDor.Core.CommandLine;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

/// <summary>
/// Describes a single parameter of a command line argument.
/// </summary>
internal sealed class ParameterDefinition : CommandLineItem
{
  #region Constants

  public const string ParameterElement = "Parameter";
  private const string nameAttribute = "name";
  private const string valueElement = "Value";

  #endregion

  #region Data Members

  private readonly ReadOnlySet<string> values;

  #endregion

  #region Public Properties

  /// <summary>
  /// Gets the allowed values of the parameter.
  /// </summary>
  public ReadOnlySet<string> Values
  {
    get { return this.values; }
  }

  /// <summary>
  /// Gets the kind of the parameter derived from its name and values.
  /// </summary>
  public ParameterKind Kind
  {
    // No values gives Optional. A single empty value gives Optional when unnamed and OptOptional
    // when named. Any other set of values gives Required when unnamed and OptRequired when named.
    get
    {
      if (this.values.Count == 0)
      {
        return ParameterKind.Optional;
      }

      // The set is copied to an array because the one-empty-value case needs to read its only
      // element.
      var items = new string[this.values.Count];
      this.values.CopyTo(items);
      if (items.Length == 1 && items[0].Length == 0)
      {
        return (this.Name.Length == 0) ? ParameterKind.Optional : ParameterKind.OptOptional;
      }

      return (this.Name.Length == 0) ? ParameterKind.Required : ParameterKind.OptRequired;
    }
  }

  #endregion

  #region Constructors

  private ParameterDefinition(string name, ReadOnlySet<string> values)
    : base(name)
  {
    Checks.CheckNotNull(values);
    this.values = values;
  }

  #endregion

  #region Public Methods

  /// <summary>
  /// Creates a parameter description from the specified xml node.
  /// </summary>
  /// <param name="node">The xml node that describes the parameter.</param>
  /// <returns>The parameter description.</returns>
  public static ParameterDefinition FromXml(XmlNode node)
  {
    Checks.CheckNotNull(node);
    // Only a Parameter element is accepted.
    Checks.CheckEqual(node.Name, Res.ParameterElement);

    XmlAttribute nameAttr = node.Attributes[Res.NameAttribute];
    // With no name attribute the parameter is unnamed, which Kind reads as the Optional or
    // Required form.
    string name = (nameAttr == null) ? string.Empty : CommandLineUtils.NormalizeString(nameAttr.Value);

    var values = new Set<string>();
    XmlNodeList valueNodeList = node.SelectNodes(Res.ExampleValueElement);
    if (valueNodeList != null)
    {
      foreach (XmlNode valueNode in valueNodeList)
      {
        // Values are Unicode-normalized before the duplicate check, so two spellings of the same
        // text count as one value.
        string value = valueNode.InnerText.Normalize();
        // A repeated value rejects the whole document instead of being merged.
        if (values.Contains(value))
        {
          throw new CommandLineUtilsException(string.Format(CultureInfo.InvariantCulture,
            Res.DupParameterValue, value));
        }
        values.Add(value);
      }
    }

    return new ParameterDefinition(name, new ReadOnlySet<string>(values));
  }

  #endregion
}
