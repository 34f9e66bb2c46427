namespace ComponentOwl.Core
{
	/// <summary>
	/// How much debug output is written; each level includes the ones before it.
	/// </summary>
	public enum DebugLevel
	{
		/// <summary>
		/// DebugUtils starts at this level until one is set.
		/// </summary>
		Off,
		Timing,
		Normal,
		Full
	}
}
