/*
 * Splits one byte into four 2-bit palette indices, highest bits first, which IndexedPixelDecoder
 * then maps to colors.
 */
using System.Windows.Media.Imaging;

namespace CalneDor.Core.Pictures
{
    internal sealed class Indexed2PixelDecoder : IndexedPixelDecoder
    {
        /// <summary>
        /// Initializes a new instance of the Indexed2PixelDecoder class.
        /// </summary>
        public Indexed2PixelDecoder(BitmapPalette palette) : base(palette, 4) { }

        protected override void DecodePixels(byte[] pixels)
        {
            byte pixel = pixels[0];

            // For example, 0xB4 (10 11 01 00) yields indices 2, 3, 1, 0.
            indices[0] = (byte)(pixel >> 6);
            indices[1] = (byte)((pixel >> 4) & 0x3);
            indices[2] = (byte)((pixel >> 2) & 0x3);
            indices[3] = (byte)(pixel & 0x3);
        }
    }
}
