using System.Collections;
using System.Collections.Generic;

namespace ComponentOwl.Core.Collections
{
	/// <summary>
	/// A read-only view of a <see cref="Set{T}"/>.
	/// </summary>
	public class ReadOnlySet<T> : IEnumerable<T>
	{
		private readonly Set<T> items;

		public int Count
		{
			get { return items.Count; }
		}

		public ReadOnlySet()
			: this(new Set<T>())
		{
		}

		/// <summary>
		/// Wraps this very set, so later changes made through it show here.
		/// </summary>
		public ReadOnlySet(Set<T> items)
		{
			Checks.CheckNotNull(items, "items");
			this.items = items;
		}

		/// <summary>
		/// Creates a read-only set of a copy of the items.
		/// </summary>
		public ReadOnlySet(IEnumerable<T> items)
			: this(new Set<T>(items))
		{
		}

		public bool Contains(T item)
		{
			return items.Contains(item);
		}

		/// <summary>
		/// Copies from index 0; the array must hold at least Count items.
		/// </summary>
		public void CopyTo(T[] array)
		{
			items.CopyTo(array);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
