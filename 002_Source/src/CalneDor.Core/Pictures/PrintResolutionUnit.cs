/*
 * Print units valued 0 to 6; Inch (0) is the default, and Undefined is 6.
 */
namespace CalneDor.Core.Pictures
{
	public enum PrintUnit
	{
		Inch = 0,
		Centimeter = 1,
		Millimeter = 2,
		Micrometer = 3,
		Meter = 4,
		Inch100 = 5,
		Undefined = 6
	}
}
