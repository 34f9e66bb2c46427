namespace ComponentOwl.Core
{
	public static class StringUtils
	{
		/// <summary>
		/// Computes a hash of the text that is the same in every process (64-bit FNV-1a over the UTF-16 code units).
		/// </summary>
		public static ulong ComputeUnsignedNumericHash(string text)
		{
			Checks.CheckNotNull(text, "text");
			// Empty text returns this offset basis. The multiply relies on unchecked wrap-around
			// modulo 2^64.
			ulong hash = 14695981039346656037UL;
			foreach (char c in text)
			{
				hash ^= c;
				hash *= 1099511628211UL;
			}
			return hash;
		}
	}
}
