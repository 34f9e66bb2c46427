/*
 * Date kinds Created, Digitized, Gps and Modified; Created is zero and is the default.
 */
namespace CalneDor.Core.Imaging.Data
{
	public enum DateType
	{
		Created,
		Digitized,
		Gps,
		Modified
	}
}
