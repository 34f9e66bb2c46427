/*
 * Base for 6-byte, one-pixel decoders that fill rgb16 through DecodePixels16. The 8-bit values
 * keep each channel's high byte, and the floats come from lut16.
 */
namespace CalneDor.Core.Pictures
{
    internal abstract class Bpp48RgbPixelDecoder : RgbPixelDecoder
    {
        public override BitDepth PreferredBitDepth
        {
            get { return BitDepth.Bpp16; }
        }

        public Bpp48RgbPixelDecoder() : base(6) { }

        public override void DecodePixels8(byte[] pixels)
        {
            DecodePixels16(pixels);
            // For example, 0x1234 becomes 0x12, and the low byte is dropped.
            rgb8[0] = (byte)(rgb16[0] >> 8);
            rgb8[1] = (byte)(rgb16[1] >> 8);
            rgb8[2] = (byte)(rgb16[2] >> 8);
        }

        public override void DecodePixels32(byte[] pixels)
        {
            DecodePixels16(pixels);
            // lut16[65535] is 1.0.
            rgb32[0] = lut16[rgb16[0]];
            rgb32[1] = lut16[rgb16[1]];
            rgb32[2] = lut16[rgb16[2]];
        }
    }
}
