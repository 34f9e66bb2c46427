/*
 * Transform callback that reads a source ColorVector8 and writes the result through a ref target.
 */
namespace CalneDor.Core.Pictures.ColorManagement
{
	public delegate void ColorSpaceTransformDelegate8(ColorVector8 sourceVector, ref ColorVector8 targetVector);
}
