/*
 * Defines the shared output buffers and lookup tables that every pixel decoder writes into, and
 * picks a decoder for a WPF pixel format. A caller gets a decoder from FromPixelFormat and passes
 * ByteCount bytes to one DecodePixels method. It then reads PixelCount pixels as red, green, blue
 * triples from the matching RGB8, RGB16 or RGB32 property. The arrays are reused, so each call
 * overwrites the previous result in place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    /// <summary>
    /// Decodes different pixel formats into RGB pixel data.
    /// </summary>
    internal abstract class PixelDecoder
    {
        /// <summary>
        /// rgb8, rgb16 and rgb32 each hold pixelCount triples (red, then green, then blue) and are
        /// overwritten by each decode.
        /// </summary>
        protected byte[] rgb8;
        protected UInt16[] rgb16;
        protected float[] rgb32;
        /// <summary>
        /// These tables map a channel value to a float in 0..1 and are built once per instance in
        /// the constructor.
        /// </summary>
        protected float[] lut8;
        protected float[] lut16;
        /// <summary>
        /// Loop counters shared with subclasses, kept as fields and reused across calls.
        /// </summary>
        protected int i;
        protected int j;
        /// <summary>
        /// Number of bytes consumed per DecodePixels call, from 1 to 16.
        /// </summary>
        private int byteCount;
        /// <summary>
        /// Number of pixels produced per call, from 1 to 8; one indexed byte can hold up to eight.
        /// </summary>
        private int pixelCount;

        public abstract BitDepth PreferredBitDepth { get; }

        /// <summary>
        /// Decodes a set of pixels into RGB 8-bit per channel values.
        /// </summary>
        public abstract void DecodePixels8(byte[] pixels);

        /// <summary>
        /// Decodes a set of pixels into RGB 16-bit per channel values.
        /// </summary>
        public abstract void DecodePixels16(byte[] pixels);

        /// <summary>
        /// Decodes a set of pixels into RGB 32-bit per channel values.
        /// </summary>
        public abstract void DecodePixels32(byte[] pixels);

        public int ByteCount
        {
            get { return byteCount; }
        }

        public int PixelCount
        {
            get { return pixelCount; }
        }

        /// <summary>
        /// Returns the live buffer rather than a copy, so the next decode changes it.
        /// </summary>
        public byte[] RGB8
        {
            get { return rgb8; }
        }

        public UInt16[] RGB16
        {
            get { return rgb16; }
        }

        public float[] RGB32
        {
            get { return rgb32; }
        }

        /// <summary>
        /// Initializes a pixel decoder for the specified byte count per pixel.
        /// </summary>
        public PixelDecoder(int byteCount, int pixelCount)
        {
            // The upper bound of 16 covers the four 32-bit floats of an Rgba128Float pixel, and 8
            // covers eight 1-bit indices in one byte.
            Checks.CheckBounds(byteCount, 1, 16, "byteCount");
            Checks.CheckBounds(pixelCount, 1, 8, "pixelCount");

            this.byteCount = byteCount;
            this.pixelCount = pixelCount;

            this.rgb8 = new byte[pixelCount * 3];
            this.rgb16 = new ushort[pixelCount * 3];
            this.rgb32 = new float[pixelCount * 3];

            this.lut8 = new float[256];
            // Entry i is i/255, so lut8[0] is 0 and lut8[255] is 1.
            for (int i = 0; i <= 255; i++) { this.lut8[i] = i / 255.0F; }

            this.lut16 = new float[65536];
            // This table holds 65536 floats and is rebuilt on each constructor call.
            for (int i = 0; i <= 65535; i++) { this.lut16[i] = i / 65535.0F; }
        }

        /// <summary>
        /// Creates a pixel decoder for the specified pixel format and palette.
        /// </summary>
        public static PixelDecoder FromPixelFormat(PixelFormat format, BitmapPalette palette)
        {
            // Each test below is separate, so a later match would replace an earlier one. A format
            // not listed leaves decoder null, and null is returned.
            PixelDecoder decoder = null;

            if (format == PixelFormats.Indexed1)
            {
                decoder = new Indexed1PixelDecoder(palette);
            }

            if (format == PixelFormats.Indexed2)
            {
                decoder = new Indexed2PixelDecoder(palette);
            }

            if (format == PixelFormats.Indexed4)
            {
                decoder = new Indexed4PixelDecoder(palette);
            }

            if (format == PixelFormats.Indexed8)
            {
                decoder = new Indexed8PixelDecoder(palette);
            }

            if (format == PixelFormats.Gray2)
            {
                // Gray formats ignore the palette argument and decode through a generated gray
                // ramp with 2^bits entries.
                palette = CreateGrayPalette(4);
                decoder = new Indexed2PixelDecoder(palette);
            }

            if (format == PixelFormats.Gray4)
            {
                palette = CreateGrayPalette(16);
                decoder = new Indexed4PixelDecoder(palette);
            }

            if (format == PixelFormats.Gray8)
            {
                palette = CreateGrayPalette(256);
                decoder = new Indexed8PixelDecoder(palette);
            }

            if (format == PixelFormats.Bgr555)
            {
                decoder = new Packed555PixelDecoder();
            }

            if (format.Equals(PixelFormats.Bgr565))
            {
                decoder = new Packed565PixelDecoder();
            }

            if (format == PixelFormats.Bgr24)
            {
                decoder = new Bgr24RgbPixelDecoder();
            }

            if (format == PixelFormats.Rgb24)
            {
                decoder = new Rgb24RgbPixelDecoder();
            }

            if (format == PixelFormats.Rgb48)
            {
                decoder = new Rgb48RgbPixelDecoder();
            }

            if (format == PixelFormats.Bgra32)
            {
                decoder = new Bgra32RgbPixelDecoder();
            }

            // Special case for handling 32bpp pbgra pictures.
            if (format == PixelFormats.Pbgra32)
            {
                // The alpha byte is ignored, so premultiplied channels are returned exactly as
                // stored.
                decoder = new Bgra32RgbPixelDecoder();
            }

            if (format == PixelFormats.Rgba128Float)
            {
                decoder = new Rgba128FloatRgbPixelDecoder();
            }

            return decoder;
        }

        /// <summary>
        /// Creates a palette with the specified number of grayscale colors.
        /// </summary>
        private static BitmapPalette CreateGrayPalette(int colors)
        {
            Checks.CheckBounds(colors, 1, 256, "colors");

            var list = new List<Color>();
            // For 4 colors the step is 85, giving grays 0, 85, 170 and 255; for 16 colors it is
            // 17.
            double step = 255.0 / (colors - 1);
            byte gray = 0;

            for (int i = 0; i < colors; i++)
            {
                gray = (byte)Math.Round(i * step);
                list.Add(Color.FromArgb(255, gray, gray, gray));
            }

            BitmapPalette palette = new BitmapPalette(list);
            return palette;
        }
    }
}
