/*
 * Transform callback that reads a source ColorVector64Floating and writes the result through a ref
 * target.
 */
namespace CalneDor.Core.Pictures.ColorManagement
{
	public delegate void ColorSpaceTransformDelegate64Floating(ColorVector64Floating sourceVector, ref ColorVector64Floating targetVector);
}
