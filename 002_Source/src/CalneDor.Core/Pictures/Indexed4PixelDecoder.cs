/*
 * Splits one byte into two 4-bit palette indices, high nibble first, so 0x3C yields 3 and then 12.
 */
using System.Windows.Media.Imaging;

namespace CalneDor.Core.Pictures
{
    internal sealed class Indexed4PixelDecoder : IndexedPixelDecoder
    {
        /// <summary>
        /// Initializes a new instance of the Indexed4PixelDecoder class.
        /// </summary>
        public Indexed4PixelDecoder(BitmapPalette palette) : base(palette, 2) { }

        protected override void DecodePixels(byte[] pixels)
        {
            byte pixel = pixels[0];

            indices[0] = (byte)(pixel >> 4);
            indices[1] = (byte)(pixel & 0xF);
        }
    }
}
