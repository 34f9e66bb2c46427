/*
 * Base for decoders that turn each byteCount-byte group into exactly one pixel.
 */
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    internal abstract class RgbPixelDecoder : PixelDecoder
    {
        public RgbPixelDecoder(int byteCount) : base(byteCount, 1) { }
    }
}
