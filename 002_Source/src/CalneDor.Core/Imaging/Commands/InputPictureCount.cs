/*
 * Input picture counts: One, OneOrMore and More; One is zero, so it is the default value.
 */
namespace CalneDor.Core.Imaging.Commands
{
	public enum InputPictureCount
	{
		One,
		OneOrMore,
		More
	}
}
