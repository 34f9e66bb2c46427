using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
    /// <summary>
    /// Defines a codec using the GDI+ API.
    /// </summary>
	internal sealed class GdiCodec : Codec
	{
        private static ReadOnlyCollection<ExtensionItem> extensionItems = null;

 		/// <summary>
		/// Returns the CodecType of the codec.
		/// </summary>
		protected override CodecType Type
		{
			get { return CodecType.Gdi; }
		}

		/// <summary>
		/// Gets a read-only collection of all the extensions supported by the codec.
		/// </summary>
		internal override ReadOnlyCollection<ExtensionItem> SupportedExtensionItems
		{                		
			get
			{
				if (GdiCodec.extensionItems == null)
				{
                    // The list is built on first access and then shared by every instance.
                    GdiCodec.extensionItems = new List<ExtensionItem>()
                    {
                        new ExtensionItem("BMP", new string[]{".bmp"}, SupportedImageFormat.Bmp, 
                            SupportedBitDepths.Bpp8, CodecType.Gdi, CodecSupport.WriteIndexed),
                        new ExtensionItem("GIF", new string[]{".gif"}, SupportedImageFormat.Gif,
                            SupportedBitDepths.None, CodecType.Gdi, CodecSupport.WriteIndexed | CodecSupport.Web),
                        new ExtensionItem("Enhanced Metafile", new string[]{".emf"}, SupportedImageFormat.Emf, 
                            SupportedBitDepths.Bpp8, CodecType.Gdi, CodecSupport.Read),
                        new ExtensionItem("Windows Metafile", new string[]{".wmf"}, SupportedImageFormat.Wmf,
                            SupportedBitDepths.Bpp8, CodecType.Gdi, CodecSupport.Read)
                    }.AsReadOnly();
				}

				return GdiCodec.extensionItems;
			}
		}

		/// <summary>
		/// Gets the format of an image file located at the specified path.
		/// </summary>
		/// <remarks>
		/// Always returns Unknown.  The Bitmap class provides no way to
        /// peek at the image file to determine what format it's in.  It would require as
        /// much work as it would to decode the whole thing first.
        /// </remarks>
		internal override SupportedImageFormat GetFormatFromFile(string path)
		{			
			// The format cannot be read without decoding the whole file, so only the file's
			// existence is checked.
			Checks.CheckFileExists(path, "path");
            return SupportedImageFormat.Unknown;
		}

        /// <summary>
        /// Gets the SupportedImageFormat equivalent of the specified System.Drawing.Imaging.ImageFormat.
        /// </summary>
        private SupportedImageFormat GetSupportedImageFormat(ImageFormat format)
        {
            if (ImageFormat.Bmp.Equals(format))
                return SupportedImageFormat.Bmp;
            if (ImageFormat.Gif.Equals(format))
                return SupportedImageFormat.Gif;
            if (ImageFormat.Png.Equals(format))
                return SupportedImageFormat.Png;
            if (ImageFormat.Tiff.Equals(format))
                return SupportedImageFormat.Tiff;
            if (ImageFormat.Emf.Equals(format))
                return SupportedImageFormat.Emf;
            if (ImageFormat.Wmf.Equals(format))
                return SupportedImageFormat.Wmf;
            
            throw new ApplicationException(MessageErrorUnsupportedFormat);
        }

        /// <summary>
        /// Gets the System.Drawing.Imaging.ImageFormat equivalent of the specified SupportedImageFormat.
        /// </summary>
        private ImageFormat GetGdiFormat(SupportedImageFormat format)
        {
            switch (format)
            {
                case SupportedImageFormat.Bmp:
                    return ImageFormat.Bmp;
                case SupportedImageFormat.Gif:
                    return ImageFormat.Gif;
                case SupportedImageFormat.Png:
                    return ImageFormat.Png;
                case SupportedImageFormat.Tiff:
                    return ImageFormat.Tiff;
                default:
                    // EMF and WMF can be decoded, but there is no encoder for them here, which
                    // matches their read-only entries in the extension list.
                    throw new ApplicationException(MessageErrorUnsupportedFormat);
            }
        }

        /// <summary>
        /// Decodes pixel data from the image file at the specified stream.
        /// </summary>
        /// <param name="stream">The source stream.</param>
        /// <param name="suggestedFormat">The format of the image as known from its file extension.</param>
        /// <param name="preferredBitDepth">Preferred bit depth.</param>
        /// <param name="thumbnailSize">An optional thumbnail target size.</param>
        /// <param name="options">Options for loading the file.</param>
        internal override Picture Decode(Stream stream, SupportedImageFormat suggestedFormat, BitDepth preferredBitDepth, Size thumbnailSize, PictureLoadOptions options)
		{
			Checks.CheckNotNull(stream, "stream");
            Checks.CheckTrue(stream.CanRead, "stream.CanRead");
            Checks.CheckNotNull(options, "options");

            // The stream must stay open while the GDI+ image is in use, because the image can read
            // from it lazily; it is used until it is disposed further down. Embedded colour
            // management is off, and image data is validated on load.
            Image original = Image.FromStream(stream, false, true);
            // The resolution is the mean of both axes, so 96 and 72 DPI give 84. A zero average
            // falls back to 72.
            double resolution = (original.HorizontalResolution + original.VerticalResolution) / 2.0;
            if (resolution == 0) resolution = 72;

            Size outputSize = Size.Empty;
            InterpolationMode interpolationMode = InterpolationMode.Invalid;
            PixelOffsetMode pixelOffsetMode = PixelOffsetMode.Invalid;

            // Only a source larger than the target in at least one dimension is shrunk; smaller
            // images are never enlarged, and an empty thumbnail size keeps the full size.
            if (!thumbnailSize.IsEmpty && (original.Width > thumbnailSize.Width || original.Height > thumbnailSize.Height))
            {
                outputSize = Conversions.ToIsotropicSize(original.Size, thumbnailSize, false, false);
                interpolationMode = InterpolationMode.HighQualityBicubic;
                pixelOffsetMode = PixelOffsetMode.HighQuality;
            }
            else
            {
                outputSize = original.Size;
                // At the same size, nearest neighbour with no pixel offset copies pixels one to
                // one without resampling.
                interpolationMode = InterpolationMode.NearestNeighbor;
                pixelOffsetMode = PixelOffsetMode.None;
            }

            // Create a new 32bpp bitmap and transform the original into it.
            Bitmap output = new Bitmap(outputSize.Width, outputSize.Height, PixelFormat.Format32bppArgb);
            ImageAttributes attributes = new ImageAttributes();
            // Mirroring the edges keeps resampling near the borders from blending in pixels from
            // outside the source, which would otherwise show as a faint fringe when scaling down.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            Graphics context = Graphics.FromImage(output);
            context.InterpolationMode = interpolationMode;
            context.PixelOffsetMode = pixelOffsetMode;
            context.SmoothingMode = SmoothingMode.None;
            // Transparent areas of the source end up white, so the 32bpp output is opaque even
            // though it has an alpha channel.
            context.Clear(Color.White);
            context.DrawImage(original, 
                new Rectangle(0, 0, output.Width, output.Height), 
                0, 0, original.Width, original.Height, 
                GraphicsUnit.Pixel,
                attributes);
            context.Dispose();
            attributes.Dispose();

            // Decode to 8 bpp unless another bit depth is preferred.
            BitDepth decodingBitDepth = (preferredBitDepth == BitDepth.Undefined) ?
                BitDepth.Bpp8 : preferredBitDepth;

            // Only the six formats mapped above are accepted from the source's raw format; any
            // other format GDI+ can decode makes this throw.
            Picture picture = Picture.FromBitmap(output, decodingBitDepth, resolution, GetSupportedImageFormat(original.RawFormat));

            original.Dispose();
            output.Dispose();

            return picture;
        }

        /// <summary>
        /// Encodes a image file as an indexed image.
        /// </summary>
        /// <param name="path">The destination file path.</param>
        /// <param name="indexMap">The image's index data.</param>
        /// <param name="palette">The image's palette data.</param>
        /// <param name="format">The image's file format.</param>
        /// <param name="resolution">The image's resolution.</param>
        internal override unsafe void EncodeIndexed(string path, byte[,] indexMap, Color[] palette, SupportedImageFormat format, double resolution)
        {
            // Check our inputs.
            Checks.CheckPath(path, "path");
            Checks.CheckNotNull(indexMap, "indexMap");
            Checks.CheckCollection(palette, "palette");
            Checks.CheckNotEqual(format, SupportedImageFormat.Unknown, "format", "SupportedImageFormat.Unknown");
            Checks.CheckDouble(resolution, "resolution");
            Checks.CheckBounds(resolution, 1, 8000, "resolution");

            // Calculate the image area.
            int width = indexMap.GetLength(0);
            int height = indexMap.GetLength(1);

            // Create a new 8bpp bitmap.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

            // Apply the palette to the bitmap.
            ColorPalette bitmapPalette = bitmap.Palette;
            // Palette entries beyond the bitmap's own entry count are dropped. With fewer entries,
            // the remaining bitmap entries keep their existing colours.
            int minLength = System.Math.Min(palette.Length, bitmapPalette.Entries.Length);
            
            for (int c = 0; c < minLength; c++)
            {
                bitmapPalette.Entries[c] = palette[c];
            }

            // The Palette getter returns a copy, so edits only take effect once it is assigned
            // back.
            bitmap.Palette = bitmapPalette;

            // Copy the index map into the bitmap.
            int x = 0;
            int y = 0;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), 
                ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte* pColor = (byte*)IntPtr.Zero;

            for (y = 0; y < data.Height; y++)
            {
                // Rows are padded to a 4-byte stride, so each row starts at its own offset. A
                // width of 10 gives a stride of 12.
                pColor = (byte*)data.Scan0 + (y * data.Stride);
                for (x = 0; x < data.Width; x++)
                {
                    *pColor = indexMap[x, y];
                    pColor++;
                }
            }

            bitmap.UnlockBits(data);
            bitmap.SetResolution((float)resolution, (float)resolution);

            try
            {
                bitmap.Save(path, GetGdiFormat(format));
            }
            finally
            {
                bitmap.Dispose();
            }
        }
    }
}
