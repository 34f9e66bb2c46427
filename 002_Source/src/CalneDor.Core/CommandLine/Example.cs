using CalneDor.Core;

/// <summary>
/// Represents an example of a command line usage.
/// </summary>
internal sealed class Example
{
  #region Data Members

  private readonly string value;
  private readonly string description;

  #endregion

  #region Public Properties

  /// <summary>
  /// Gets the example command line.
  /// </summary>
  public string Value
  {
    get { return this.value; }
  }

  /// <summary>
  /// Gets the description of the example.
  /// </summary>
  public string Description
  {
    get { return this.description; }
  }

  #endregion

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="Example"/> class.
  /// </summary>
  /// <param name="value">The example command line.</param>
  /// <param name="description">The description of the example.</param>
  public Example(string value, string description)
  {
    // Both strings get the same check as an argument name. Instances come from Parse, which has
    // already rejected a missing or empty value.
    Checks.CheckString(value);
    Checks.CheckString(description);
    this.value = value;
    this.description = description;
  }

  #endregion
}
