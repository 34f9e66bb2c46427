/*
 * Holds encoder settings for several picture formats and turns them into the FreeImage save flags
 * for one format at a time through GetFlags. The JPEG quality and both JPEG 2000 rates start
 * inside their stated ranges. Their setters pass each new value through Checks.CheckBounds before
 * storing it. The progressive switch, the BMP run-length switch and the TIFF compression are
 * stored as given. Formats without their own case get the library's default flags.
 */
using FreeImageAPI;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// How pictures are encoded, format by format.
	/// </summary>
	public sealed class PictureSaveOptions
	{
		/// <summary>
		/// The defaults of 90 and 16 lie inside the 1–100 and 1–512 ranges that the setters check.
		/// </summary>
		private ushort jpegQuality = 90;
		private bool jpegProgressive;
		private bool bmpRle;
		private TiffCompression tiffCompression = TiffCompression.Default;
		private ushort jpeg2000J2kQuality = 16;
		private ushort jpeg2000Jp2Quality = 16;

		/// <summary>
		/// Gets or sets the JPEG quality, from 1 to 100.
		/// </summary>
		public ushort JpegQuality
		{
			get { return jpegQuality; }
			set
			{
				Checks.CheckBounds(value, (ushort)1, (ushort)100, "value");
				jpegQuality = value;
			}
		}

		public bool JpegProgressive
		{
			get { return jpegProgressive; }
			set { jpegProgressive = value; }
		}

		public bool BmpRle
		{
			get { return bmpRle; }
			set { bmpRle = value; }
		}

		public TiffCompression TiffCompression
		{
			get { return tiffCompression; }
			set { tiffCompression = value; }
		}

		/// <summary>
		/// Gets or sets the JPEG 2000 (J2K) compression rate, from 1 to 512.
		/// </summary>
		public ushort Jpeg2000J2kQuality
		{
			get { return jpeg2000J2kQuality; }
			set
			{
				Checks.CheckBounds(value, (ushort)1, (ushort)512, "value");
				jpeg2000J2kQuality = value;
			}
		}

		/// <summary>
		/// Gets or sets the JPEG 2000 (JP2) compression rate, from 1 to 512.
		/// </summary>
		public ushort Jpeg2000Jp2Quality
		{
			get { return jpeg2000Jp2Quality; }
			set
			{
				Checks.CheckBounds(value, (ushort)1, (ushort)512, "value");
				jpeg2000Jp2Quality = value;
			}
		}

		internal FREE_IMAGE_SAVE_FLAGS GetFlags(FREE_IMAGE_FORMAT format)
		{
			switch (format)
			{
				case FREE_IMAGE_FORMAT.FIF_JPEG:
					// The quality number itself becomes the flag value, and the progressive bit is
					// ORed on top. Quality 90 with progressive on gives 90 | JPEG_PROGRESSIVE;
					// with it off, the result is just 90.
					return (FREE_IMAGE_SAVE_FLAGS)jpegQuality | (jpegProgressive ? FREE_IMAGE_SAVE_FLAGS.JPEG_PROGRESSIVE : 0);
				case FREE_IMAGE_FORMAT.FIF_J2K:
					// The rate alone is the flag value, so the default of 16 is passed as 16.
					return (FREE_IMAGE_SAVE_FLAGS)jpeg2000J2kQuality;
				case FREE_IMAGE_FORMAT.FIF_JP2:
					return (FREE_IMAGE_SAVE_FLAGS)jpeg2000Jp2Quality;
				case FREE_IMAGE_FORMAT.FIF_BMP:
					return bmpRle ? FREE_IMAGE_SAVE_FLAGS.BMP_SAVE_RLE : FREE_IMAGE_SAVE_FLAGS.DEFAULT;
				case FREE_IMAGE_FORMAT.FIF_TIFF:
					// Each listed TiffCompression member maps to its own flag.
					// TiffCompression.Default and any unlisted value fall through to DEFAULT.
					switch (tiffCompression)
					{
						case TiffCompression.Cmyk: return FREE_IMAGE_SAVE_FLAGS.TIFF_CMYK;
						case TiffCompression.Packbits: return FREE_IMAGE_SAVE_FLAGS.TIFF_PACKBITS;
						case TiffCompression.Deflate: return FREE_IMAGE_SAVE_FLAGS.TIFF_DEFLATE;
						case TiffCompression.AdobeDeflate: return FREE_IMAGE_SAVE_FLAGS.TIFF_ADOBE_DEFLATE;
						case TiffCompression.None: return FREE_IMAGE_SAVE_FLAGS.TIFF_NONE;
						case TiffCompression.CcittFax3: return FREE_IMAGE_SAVE_FLAGS.TIFF_CCITTFAX3;
						case TiffCompression.CcittFax4: return FREE_IMAGE_SAVE_FLAGS.TIFF_CCITTFAX4;
						case TiffCompression.Lzw: return FREE_IMAGE_SAVE_FLAGS.TIFF_LZW;
						case TiffCompression.Jpeg: return FREE_IMAGE_SAVE_FLAGS.TIFF_JPEG;
						default: return FREE_IMAGE_SAVE_FLAGS.DEFAULT;
					}
				default:
					return FREE_IMAGE_SAVE_FLAGS.DEFAULT;
			}
		}
	}
}
