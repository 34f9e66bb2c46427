/*
 * PCD size choices with explicit values 0, 1 and 2; Base (0) is the default.
 */
namespace CalneDor.Core.Pictures
{
	public enum PcdSize
	{
		Base = 0,
		BaseDiv4 = 1,
		BaseDiv16 = 2
	}
}
