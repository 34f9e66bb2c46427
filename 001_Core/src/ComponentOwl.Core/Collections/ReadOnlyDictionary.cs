using System.Collections.Generic;

/// <summary>
/// A read-only dictionary that can also be created empty.
/// </summary>
/// <remarks>
/// It lives in the global namespace: most callers import both System.Collections.ObjectModel and
/// ComponentOwl.Core.Collections, and a global type binds before either without ambiguity.
/// </remarks>
public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
{
	/// <summary>
	/// Wraps a new dictionary that nothing else holds, so it stays empty.
	/// </summary>
	public ReadOnlyDictionary()
		: base(new Dictionary<TKey, TValue>())
	{
	}

	/// <summary>
	/// Wraps the dictionary without copying it, so later changes to it show through.
	/// </summary>
	public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
		: base(dictionary)
	{
	}
}
