/*
 * Values equal the component counts (One is 1, Three is 3), so the default 0 matches no member.
 */
namespace CalneDor.Core.Pictures
{
	public enum ColorComponents
	{
		One = 1,
		Three = 3
	}
}
