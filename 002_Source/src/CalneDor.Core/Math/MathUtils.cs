/*
 * Offers double helpers for squaring a value and turning degrees into radians.
 */
namespace CalneDor.Core.Math
{
	public static class MathUtils
	{
		public static double Sqr(double value)
		{
			return value * value;
		}

		public static double ConvertAngleFromDegrees(double degrees)
		{
			return degrees * System.Math.PI / 180d;
		}
	}
}
