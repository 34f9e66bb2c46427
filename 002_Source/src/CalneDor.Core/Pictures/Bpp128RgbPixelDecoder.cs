/*
 * Base for 16-byte, one-pixel decoders whose subclasses fill rgb32. The 8-bit and 16-bit outputs
 * are derived from rgb32 by scaling and truncating, which assumes every value lies within 0 to 1.
 */
using System;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal abstract class Bpp128RgbPixelDecoder : RgbPixelDecoder
    {
        public override BitDepth PreferredBitDepth
        {
            get { return BitDepth.Bpp32; }
        }

        public Bpp128RgbPixelDecoder() : base(16) { }

        public override void DecodePixels8(byte[] pixels)
        {
            DecodePixels32(pixels);
            // The cast truncates, so 0.5 scales to 127.5 and is stored as 127.
            rgb8[0] = (byte)(rgb32[0] * 255.0);
            rgb8[1] = (byte)(rgb32[1] * 255.0);
            rgb8[2] = (byte)(rgb32[2] * 255.0);
        }

        public override void DecodePixels16(byte[] pixels)
        {
            DecodePixels32(pixels);
            rgb16[0] = (UInt16)(rgb32[0] * 65535.0);
            rgb16[1] = (UInt16)(rgb32[1] * 65535.0);
            rgb16[2] = (UInt16)(rgb32[2] * 65535.0);
        }
    }
}
