using System.Collections.Generic;

namespace ComponentOwl.Core.Collections
{
	/// <summary>
	/// A set of distinct items.
	/// </summary>
	public class Set<T> : HashSet<T>
	{
		public Set()
		{
		}

		public Set(IEnumerable<T> items)
			: base(items)
		{
		}

		/// <summary>
		/// The view shares this set, so later Add and Remove calls are seen through it.
		/// </summary>
		public ReadOnlySet<T> AsReadOnly()
		{
			return new ReadOnlySet<T>(this);
		}
	}
}
