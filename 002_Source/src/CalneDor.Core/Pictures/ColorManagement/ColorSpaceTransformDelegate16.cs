/*
 * Transform callback that reads a source ColorVector16 and writes the result through a ref target.
 */
namespace CalneDor.Core.Pictures.ColorManagement
{
	public delegate void ColorSpaceTransformDelegate16(ColorVector16 sourceVector, ref ColorVector16 targetVector);
}
