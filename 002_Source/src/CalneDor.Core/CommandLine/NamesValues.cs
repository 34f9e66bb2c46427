using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CalneDor.Core.CommandLine
{
  /// <summary>
  /// Ordered name/value store. The list keeps insertion order and the dictionary maps each name to
  /// its list index, so both always hold the same number of entries. Lookups use the default string
  /// comparer and are case-sensitive.
  /// </summary>
  public abstract class NamesValues<T> : IEnumerable<KeyValuePair<string, T>>
  {
    #region Data Members

    private readonly List<KeyValuePair<string, T>> nameValues = new List<KeyValuePair<string, T>>();
    private readonly Dictionary<string, int> nameIndices = new Dictionary<string, int>();

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the count of names\values pairs.
    /// </summary>
    public int Count
    {
      get { return this.nameValues.Count; }
    }

    /// <summary>
    /// Gets a name name\value pair with the specified index.
    /// </summary>
    /// <param name="index">The index of the name\value pair to return.</param>
    /// <value>Name\value pair with the specified index.</value>
    public KeyValuePair<string, T> this[int index]
    {
      get
      {
        // Checked first because on an empty list the upper bound would be -1.
        Checks.CheckTrue(this.Count != 0);
        Checks.CheckBounds(index, 0, this.nameValues.Count - 1);
        return this.nameValues[index];
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// True if any given name, such as one of several aliases, is present. An empty array yields
    /// false.
    /// </summary>
    public bool Contains(params string[] names)
    {
      return Enumerable.Any(names, this.HasName);
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    /// <returns>An <see cref="IEnumerator{T}"/> that can be used
    /// to iterate through the collection.</returns>
    public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
    {
      return this.nameValues.GetEnumerator();
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    /// <returns>An <see cref="IEnumerator"/> that can be used
    /// to iterate through the collection.</returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    public T GetValue(params string[] names)
    {
      string name;
      // The body returns on its first pass, so this acts as an if. The first listed name that is
      // present wins, e.g. GetValue("o", "output") prefers "o". If none is present, default(T) is
      // returned, which a caller cannot tell from a stored default value.
      while ((name = Enumerable.FirstOrDefault(names, this.HasName)) != null)
      {
        return this.nameValues[this.nameIndices[name]].Value;
      }

      return default(T);
    }

    public ReadOnlyCollection<string> GetNames()
    {
      string[] commandLinrOptions = new string[this.Count];
      // Copied into a fresh array so callers cannot change the key set.
      this.nameIndices.Keys.CopyTo(commandLinrOptions, 0);
      return new ReadOnlyCollection<string>(commandLinrOptions);
    }

    public ReadOnlyCollection<T> GetValues()
    {
      // A snapshot in insertion order. Later SetValue calls do not show up in it.
      var values = new List<T>();
      foreach (KeyValuePair<string, T> pair in this.nameValues)
      {
        values.Add(pair.Value);
      }

      return values.AsReadOnly();
    }

    #endregion

    #region Internal Methods

    internal void SetValue(string name, T value)
    {
      Checks.CheckString(name);

      // Setting an existing name replaces its pair in place and keeps its position.
      if (this.nameIndices.ContainsKey(name))
      {
        this.nameValues[this.nameIndices[name]] = new KeyValuePair<string, T>(name, value);
      }
      else
      {
        this.nameValues.Add(new KeyValuePair<string, T>(name, value));
        // The new index equals the count before adding, e.g. the third distinct name gets index 2,
        // matching its slot in the list.
        this.nameIndices.Add(name, this.nameIndices.Count);
      }
    }

    #endregion

    #region Private Methods

    private bool HasName(string name)
    {
      return this.nameIndices.ContainsKey(name);
    }

    #endregion
  }
}
