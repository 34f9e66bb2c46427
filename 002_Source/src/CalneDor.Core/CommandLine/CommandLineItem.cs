using CalneDor.Core;

/// <summary>
/// Base class for a named item of a command line description.
/// </summary>
internal abstract class CommandLineItem
{
  #region Data Members

  private readonly string name;

  #endregion

  #region Public Properties

  /// <summary>
  /// Gets the name of the item.
  /// </summary>
  public string Name
  {
    get { return this.name; }
  }

  #endregion

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="CommandLineItem"/> class.
  /// </summary>
  /// <param name="name">The name of the item.</param>
  protected CommandLineItem(string name)
  {
    // Only null is rejected here. ArgumentDefinition adds its own string check, which runs after
    // this one.
    Checks.CheckNotNull(name);
    this.name = name;
  }

  #endregion
}
