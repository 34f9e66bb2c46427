using System.Windows.Media.Imaging;

namespace CalneDor.Core.Pictures
{
    internal sealed class Indexed8PixelDecoder : IndexedPixelDecoder
    {
        /// <summary>
        /// Initializes a new instance of the Indexed8PixelDecoder class.
        /// </summary>
        public Indexed8PixelDecoder(BitmapPalette palette) : base(palette, 1) { }

        protected override void DecodePixels(byte[] pixels)
        {
            // One byte per pixel, used directly as the palette index, so any value 0..255 can
            // appear.
            indices[0] = pixels[0];
        }
    }
}
