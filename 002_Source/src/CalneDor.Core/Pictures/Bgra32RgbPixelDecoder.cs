/*
 * Reorders a 4-byte blue, green, red, alpha pixel into rgb8 as red, green, blue, dropping byte 3.
 */
namespace CalneDor.Core.Pictures
{
    internal sealed class Bgra32RgbPixelDecoder : Bpp32RgbPixelDecoder
    {
        public override void DecodePixels8(byte[] pixels)
        {
            rgb8[0] = pixels[2];
            rgb8[1] = pixels[1];
            rgb8[2] = pixels[0];
        }
    }
}
