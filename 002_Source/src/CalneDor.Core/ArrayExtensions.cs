using System;

namespace CalneDor.Core
{
	public static class ArrayExtensions
	{
		/// <summary>
		/// Create and populate an array
		/// </summary>
		/// <param name="count">
		/// The array size
		/// </param>
		/// <param name="constructor">
		/// The constructor function.
		/// Use lambda like this: () => new MyType ()
		/// </param>
		/// <returns>
		/// The array of <typeparamref name="T"/> instances created
		/// </returns>
		public static T[] Create<T>(int count, Func<T> constructor)
		{
			// The constructor is called once per slot, so each element is its own instance unless
			// the function returns a shared one. A count of 0 gives an empty array.
			T[] result = new T[count];

			for (int i = 0; i < count; i++)
			{
				result[i] = constructor();
			}

			return result;
		}

		/// <summary>
		/// Apply the function to every member of the source array.
		/// </summary>
		/// <typeparam name="T">
		/// Array item type
		/// </typeparam>
		/// <param name="array">
		/// The source array
		/// </param>
		/// <param name="function">
		/// The function to apply.
		/// </param>
		public static void ForEach<T>(this T[] array, Func<T, T> function)
		{
			for (int i = 0; i < array.Length; i++)
			{
				// Each element is replaced in place with the function's result, so the caller's
				// array is changed rather than copied.
				array[i] = function(array[i]);
			}
		}
	}
}
