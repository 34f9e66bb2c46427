/*
 * Reads three little-endian 16-bit channels, so bytes {0x34, 0x12} give red 0x1234.
 */
namespace CalneDor.Core.Pictures
{
    internal sealed class Rgb48RgbPixelDecoder : Bpp48RgbPixelDecoder
    {
        public override void DecodePixels16(byte[] pixels)
        {
            rgb16[0] = (ushort)((pixels[1] << 8) + pixels[0]);
            rgb16[1] = (ushort)((pixels[3] << 8) + pixels[2]);
            rgb16[2] = (ushort)((pixels[5] << 8) + pixels[4]);
        }
    }
}
