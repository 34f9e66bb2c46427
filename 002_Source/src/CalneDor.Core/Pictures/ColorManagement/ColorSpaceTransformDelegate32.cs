/*
 * Transform callback that reads a source ColorVector32 and writes the result through a ref target.
 */
namespace CalneDor.Core.Pictures.ColorManagement
{
	public delegate void ColorSpaceTransformDelegate32(ColorVector32 sourceVector, ref ColorVector32 targetVector);
}
