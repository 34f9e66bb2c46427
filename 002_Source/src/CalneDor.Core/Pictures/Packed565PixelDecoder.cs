/*
 * Unpacks a 2-byte little-endian 5-6-5 pixel into 8-bit channels, placing each field in the top
 * bits.
 */
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal sealed class Packed565PixelDecoder : PackedPixelDecoder
    {
        public override void DecodePixels8(byte[] pixels)
        {
            Checks.CheckCollection(pixels, 2, 2, "pixels");
            rgb8[0] = (byte)(pixels[1] & 0xF8);                             // R
            // Green takes three bits from byte 1 and three from byte 0, so {0xE0, 0x07} gives 252.
            rgb8[1] = (byte)(((pixels[1] & 0x7) << 5) + ((pixels[0] >> 3) & 0x1C)); // G
            rgb8[2] = (byte)((pixels[0] & 0x1F) << 3);                      // B
        }
    }
}
