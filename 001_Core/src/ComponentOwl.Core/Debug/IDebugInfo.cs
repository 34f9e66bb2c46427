namespace ComponentOwl.Core
{
	/// <summary>
	/// Tells where and how the debug output of <see cref="DebugUtils"/> is written.
	/// </summary>
	public interface IDebugInfo
	{
	}
}
