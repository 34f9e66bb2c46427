using System;
using System.Collections;
using System.Collections.Generic;

namespace ComponentOwl.Core.Collections
{
	/// <summary>
	/// A queue of values ordered by their priorities, the smallest first. When a capacity is given,
	/// only that many values with the smallest priorities are kept.
	/// </summary>
	public class PriorityQueue<TPriority, TValue> : IEnumerable<TValue> where TPriority : IComparable<TPriority>
	{
		/// <summary>
		/// Parallel lists sorted by ascending priority; entry i of values belongs to entry i of
		/// priorities. Insert and RemoveAt shift the tail, so each call costs O(Count).
		/// </summary>
		private readonly List<TPriority> priorities = new List<TPriority>();
		private readonly List<TValue> values = new List<TValue>();
		private readonly int capacity;

		public int Count
		{
			get { return values.Count; }
		}

		public TPriority HeadPriority
		{
			get
			{
				Checks.CheckTrue(values.Count > 0, "The queue is empty.");
				return priorities[0];
			}
		}

		/// <summary>
		/// No empty check here; callers must check Count first.
		/// </summary>
		internal TValue Tail
		{
			get { return values[values.Count - 1]; }
		}

		/// <summary>
		/// int.MaxValue stands for no limit.
		/// </summary>
		public PriorityQueue()
			: this(int.MaxValue)
		{
		}

		public PriorityQueue(int capacity)
		{
			Checks.CheckTrue(capacity >= 0, "capacity");
			this.capacity = capacity;
		}

		public void Enqueue(TPriority priority, TValue value)
		{
			// insert after the equal priorities, so that equal ones leave in their order of arrival
			int low = 0, high = priorities.Count;
			// Upper-bound binary search for the first priority greater than the new one. For
			// priorities 1, 2, 2, 3 and a new 2, low ends at 3.
			while (low < high)
			{
				int middle = (low + high) / 2;
				if (priorities[middle].CompareTo(priority) <= 0)
					low = middle + 1;
				else
					high = middle;
			}
			// A value that would land at or beyond the capacity is dropped, so with capacity 0
			// nothing is ever kept.
			if (low >= capacity)
				return;
			priorities.Insert(low, priority);
			values.Insert(low, value);
			// Inserting into a full queue pushes out its largest entry, so Count never exceeds
			// capacity.
			if (values.Count > capacity)
			{
				priorities.RemoveAt(capacity);
				values.RemoveAt(capacity);
			}
		}

		public TValue Dequeue()
		{
			Checks.CheckTrue(values.Count > 0, "The queue is empty.");
			TValue value = values[0];
			priorities.RemoveAt(0);
			values.RemoveAt(0);
			return value;
		}

		public void Clear()
		{
			priorities.Clear();
			values.Clear();
		}

		public IEnumerator<TValue> GetEnumerator()
		{
			return values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// A bounded queue that keeps the smallest of the values given to it, in ascending order.
	/// </summary>
	public class PriorityQueue<T> where T : IComparable<T>
	{
		private readonly PriorityQueue<T, T> queue;

		public int Count
		{
			get { return queue.Count; }
		}

		/// <summary>
		/// Gets the largest value kept.
		/// </summary>
		public T TailValue
		{
			get
			{
				Checks.CheckTrue(queue.Count > 0, "The queue is empty.");
				return queue.Tail;
			}
		}

		public PriorityQueue(int capacity)
		{
			queue = new PriorityQueue<T, T>(capacity);
		}

		public void Enqueue(T value)
		{
			queue.Enqueue(value, value);
		}

		public T[] ToArray()
		{
			return new List<T>(queue).ToArray();
		}
	}
}
