/*
 * Base for 2-byte, one-pixel packed decoders. Subclasses write rgb8 in DecodePixels8, and this
 * class widens those bytes to 16 bits by shifting and to floats through lut8.
 */
using System;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal abstract class PackedPixelDecoder : PixelDecoder
    {
        public override BitDepth PreferredBitDepth
        {
            get { return BitDepth.Bpp8; }
        }

        public PackedPixelDecoder() : base(2, 1) { }

        public override void DecodePixels16(byte[] pixels)
        {
            DecodePixels8(pixels);
            // For example, 248 becomes 63488.
            rgb16[0] = (UInt16)(rgb8[0] << 8);
            rgb16[1] = (UInt16)(rgb8[1] << 8);
            rgb16[2] = (UInt16)(rgb8[2] << 8);
        }

        public override void DecodePixels32(byte[] pixels)
        {
            DecodePixels8(pixels);
            rgb32[0] = lut8[rgb8[0]];
            rgb32[1] = lut8[rgb8[1]];
            rgb32[2] = lut8[rgb8[2]];
        }
    }
}
