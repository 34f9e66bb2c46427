/*
 * Reads red, green and blue as 32-bit floats at offsets 0, 4 and 8 and clamps each to 0..1. The
 * alpha float at offset 12 is unused.
 */
using System;
using System.Linq;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal sealed class Rgba128FloatRgbPixelDecoder : Bpp128RgbPixelDecoder
    {
        public override void DecodePixels32(byte[] pixels)
        {
            rgb32[0] = (float)Math.Min(Math.Max(BitConverter.ToSingle(pixels, 00), 0.0F), 1.0F);
            rgb32[1] = (float)Math.Min(Math.Max(BitConverter.ToSingle(pixels, 04), 0.0F), 1.0F);
            rgb32[2] = (float)Math.Min(Math.Max(BitConverter.ToSingle(pixels, 08), 0.0F), 1.0F);
        }
    }
}
