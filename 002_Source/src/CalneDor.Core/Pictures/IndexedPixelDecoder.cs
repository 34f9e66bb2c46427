/*
 * Turns one byte of packed palette indices into RGB values for several pixels. A subclass's
 * DecodePixels fills indices first. Each public DecodePixels method then looks every index up in
 * the palette and writes three channels per pixel. As a result, rgb8, rgb16 and rgb32 hold the
 * pixels in order as red, green, blue triples.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal abstract class IndexedPixelDecoder : PixelDecoder
    {
        /// <summary>
        /// Holds pixelCount indices, which DecodePixels writes before each lookup loop reads them.
        /// </summary>
        protected byte[] indices;
        BitmapPalette palette;
        /// <summary>
        /// Scratch color reused by all three lookup loops.
        /// </summary>
        Color color;

        public override BitDepth PreferredBitDepth
        {
            get { return BitDepth.Bpp8; }
        }

        /// <summary>
        /// Initializes the specified input palette.
        /// </summary>
        public IndexedPixelDecoder(BitmapPalette palette, int pixelCount) : base(1, pixelCount)
        {
            this.palette = palette;
            this.indices = new byte[pixelCount];
        }

        protected abstract void DecodePixels(byte[] pixels);

        public override void DecodePixels8(byte[] pixels)
        {
            Checks.CheckCollection(pixels, 1, 1, "pixels");

            // Determine the indices first.
            DecodePixels(pixels);

            // Decode the indices.
            i = 0; j = 0;
            // i walks the indices and j the output slots, so pixel i lands at slots 3i to 3i+2;
            // for example, the second pixel fills slots 3, 4 and 5.
            while (i < indices.Length)
            {
                // Every index must be smaller than the palette's color count, or the lookup in
                // palette.Colors throws.
                color = palette.Colors[indices[i]];
                rgb8[j++] = color.R;
                rgb8[j++] = color.G;
                rgb8[j++] = color.B;
                i++;
            }
        }

        public override void DecodePixels16(byte[] pixels)
        {
            Checks.CheckCollection(pixels, 1, 1, "pixels");

            // Determine the indices first.
            DecodePixels(pixels);

            // Decode the indices.
            i = 0; j = 0;
            while (i < indices.Length)
            {
                color = palette.Colors[indices[i]];
                // A channel of 255 becomes 65280.
                rgb16[j++] = (UInt16)(color.R << 8);
                rgb16[j++] = (UInt16)(color.G << 8);
                rgb16[j++] = (UInt16)(color.B << 8);
                i++;
            }
        }

        public override void DecodePixels32(byte[] pixels)
        {
            Checks.CheckCollection(pixels, 1, 1, "pixels");

            // Determine the indices first.
            DecodePixels(pixels);

            // Decode the indices.
            i = 0; j = 0;
            while (i < indices.Length)
            {
                color = palette.Colors[indices[i]];
                // lut8 maps the byte to 0..1, so 255 gives 1.0.
                rgb32[j++] = lut8[color.R];
                rgb32[j++] = lut8[color.G];
                rgb32[j++] = lut8[color.B];
                i++;
            }
        }
    }
}
