/*
 * Splits one byte into eight 1-bit palette indices, most significant bit first, for
 * IndexedPixelDecoder to look up.
 */
using System.Windows.Media.Imaging;

namespace CalneDor.Core.Pictures
{
    internal sealed class Indexed1PixelDecoder : IndexedPixelDecoder
    {
        /// <summary>
        /// Initializes a new instance of the Indexed1PixelDecoder class.
        /// </summary>
        public Indexed1PixelDecoder(BitmapPalette palette) : base(palette, 8) { }

        protected override void DecodePixels(byte[] pixels)
        {
            byte pixel = pixels[0];

            // For example, 0xA0 (1010 0000) yields indices 1, 0, 1, 0, 0, 0, 0, 0. The shift by 7
            // needs no mask because only one bit of the byte remains.
            indices[0] = (byte)(pixel >> 7);
            indices[1] = (byte)((pixel >> 6) & 0x1);
            indices[2] = (byte)((pixel >> 5) & 0x1);
            indices[3] = (byte)((pixel >> 4) & 0x1);
            indices[4] = (byte)((pixel >> 3) & 0x1);
            indices[5] = (byte)((pixel >> 2) & 0x1);
            indices[6] = (byte)((pixel >> 1) & 0x1);
            indices[7] = (byte)(pixel & 0x1);
        }
    }
}
