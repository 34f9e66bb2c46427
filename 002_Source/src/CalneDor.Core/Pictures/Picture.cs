using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ComponentOwl.Core;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// A planar picture: the samples of each plane are held as <c>[plane, y, x]</c> in the array of
	/// the current <see cref="BitDepth"/> only: <see cref="Data8"/> (byte), <see cref="Data16"/> (ushort),
	/// <see cref="Data32"/> (uint, full range) or <see cref="Data64Floating"/> (double, 0 to 1).
	/// Gray pictures have one plane, RGB and YCbCr ones three.
	/// </summary>
	public class Picture : IDisposable, ICloneable
	{
		private const double DefaultResolution = 72;

		/// <summary>
		/// Order matters: GetCodec returns the first codec that supports a format, and FromFile
		/// tries the remaining codecs in this order.
		/// </summary>
		private static readonly ReadOnlyCollection<Codec> codecs =
			new List<Codec> { new FreeImageCodec(), new GdiCodec() }.AsReadOnly();

		private readonly ColorSpace colorSpace;
		private readonly int width;
		private readonly int height;
		private readonly double resolution;
		private readonly SupportedImageFormat format;
		/// <summary>
		/// Only Allocate changes bitDepth and the arrays; the array matching bitDepth is the only
		/// non-null one until Dispose.
		/// </summary>
		private BitDepth bitDepth;
		private byte[,,] data8;
		private ushort[,,] data16;
		private uint[,,] data32;
		private double[,,] data64Floating;

		#region Properties

		public ColorSpace ColorSpace
		{
			get { return colorSpace; }
		}

		public BitDepth BitDepth
		{
			get { return bitDepth; }
		}

		public int Width
		{
			get { return width; }
		}

		public int Height
		{
			get { return height; }
		}

		public Size Size
		{
			get { return new Size(width, height); }
		}

		/// <summary>
		/// Gets the print resolution in dots per inch.
		/// </summary>
		public double Resolution
		{
			get { return resolution; }
		}

		/// <summary>
		/// Gets the format the picture was decoded from, or <see cref="SupportedImageFormat.Unknown"/>.
		/// </summary>
		public SupportedImageFormat Format
		{
			get { return format; }
		}

		public int Planes
		{
			get { return GetPlanes(colorSpace); }
		}

		/// <summary>
		/// Gets the number of samples of one plane.
		/// </summary>
		public int PlaneSize
		{
			get { return width * height; }
		}

		public byte[,,] Data8
		{
			get { return data8; }
		}

		public ushort[,,] Data16
		{
			get { return data16; }
		}

		public uint[,,] Data32
		{
			get { return data32; }
		}

		public double[,,] Data64Floating
		{
			get { return data64Floating; }
		}

		public static ReadOnlyCollection<ExtensionItem> ExtensionItemsLoad
		{
			get { return GetExtensionItems(CodecSupport.Read); }
		}

		public static ReadOnlyCollection<ExtensionItem> ExtensionItemsSave
		{
			get { return GetExtensionItems(CodecSupport.Write); }
		}

		#endregion

		#region Constructors

		public Picture(ColorSpace colorSpace, BitDepth bitDepth, int width, int height)
			: this(colorSpace, bitDepth, width, height, DefaultResolution, SupportedImageFormat.Unknown)
		{
		}

		public Picture(ColorSpace colorSpace, BitDepth bitDepth, int width, int height, double resolution, SupportedImageFormat format)
		{
			// Called only for its check, so an unsupported color space throws here.
			GetPlanes(colorSpace);
			Checks.CheckNotEqual(bitDepth, BitDepth.Undefined, "bitDepth", "BitDepth.Undefined");
			Checks.CheckTrue(width > 0 && height > 0, "The picture size must be positive.");
			Checks.CheckDouble(resolution, "resolution");
			this.colorSpace = colorSpace;
			this.width = width;
			this.height = height;
			this.resolution = resolution;
			this.format = format;
			Allocate(bitDepth);
		}

		#endregion

		#region Methods

		public static int GetPlanes(ColorSpace colorSpace)
		{
			switch (colorSpace)
			{
				case ColorSpace.Gray:
					return 1;
				case ColorSpace.Rgb:
				case ColorSpace.YCbCr:
				case ColorSpace.Lab:
				case ColorSpace.Lch:
				case ColorSpace.Xyz:
				case ColorSpace.Yxy:
					return 3;
				default:
					throw new ArgumentException(string.Format("Unsupported color space '{0}'.", colorSpace), "colorSpace");
			}
		}

		/// <summary>
		/// Gets the number of bytes the samples of such a picture take.
		/// </summary>
		public static long GetPhysicalSize(ColorSpace colorSpace, BitDepth bitDepth, int width, int height)
		{
			int bytes;
			switch (bitDepth)
			{
				case BitDepth.Bpp8: bytes = 1; break;
				case BitDepth.Bpp16: bytes = 2; break;
				case BitDepth.Bpp32: bytes = 4; break;
				case BitDepth.Bpp64Floating: bytes = 8; break;
				default: throw new ArgumentException("BitDepth.Undefined", "bitDepth");
			}
			// Multiplied as long so that large pictures do not overflow int: 3 planes x 20000 x
			// 20000 x 8 bytes = 9600000000.
			return (long)GetPlanes(colorSpace) * width * height * bytes;
		}

		private void Allocate(BitDepth newBitDepth)
		{
			int planes = Planes;
			// The old arrays are dropped before the new one is made; if the allocation throws, all
			// are null and the picture counts as disposed.
			data8 = null;
			data16 = null;
			data32 = null;
			data64Floating = null;
			switch (newBitDepth)
			{
				case BitDepth.Bpp8: data8 = new byte[planes, height, width]; break;
				case BitDepth.Bpp16: data16 = new ushort[planes, height, width]; break;
				case BitDepth.Bpp32: data32 = new uint[planes, height, width]; break;
				case BitDepth.Bpp64Floating: data64Floating = new double[planes, height, width]; break;
				default: throw new ArgumentException(string.Format("Unsupported bit depth '{0}'.", newBitDepth), "bitDepth");
			}
			// Set only after the allocation succeeded.
			bitDepth = newBitDepth;
		}

		/// <summary>
		/// Gets a sample as a value from 0 to 1.
		/// </summary>
		internal double GetSample(int plane, int y, int x)
		{
			switch (bitDepth)
			{
				case BitDepth.Bpp8: return GetValue64Floating(data8[plane, y, x]);
				case BitDepth.Bpp16: return GetValue64Floating(data16[plane, y, x]);
				case BitDepth.Bpp32: return GetValue64Floating(data32[plane, y, x]);
				// Floating samples come back as stored, without clamping.
				default: return data64Floating[plane, y, x];
			}
		}

		/// <summary>
		/// Sets a sample from a value from 0 to 1.
		/// </summary>
		internal void SetSample(int plane, int y, int x, double value)
		{
			switch (bitDepth)
			{
				case BitDepth.Bpp8: data8[plane, y, x] = GetValue8(value); break;
				case BitDepth.Bpp16: data16[plane, y, x] = GetValue16(value); break;
				case BitDepth.Bpp32: data32[plane, y, x] = GetValue32(value); break;
				default: data64Floating[plane, y, x] = System.Math.Min(System.Math.Max(value, 0d), 1d); break;
			}
		}

		private Array Data
		{
			get
			{
				switch (bitDepth)
				{
					case BitDepth.Bpp8: return data8;
					case BitDepth.Bpp16: return data16;
					case BitDepth.Bpp32: return data32;
					// Null after Dispose, which is what CheckNotDisposed tests.
					default: return data64Floating;
				}
			}
		}

		private void CheckNotDisposed()
		{
			Checks.CheckFalse(Data == null, "The picture is disposed.");
		}

		public object Clone()
		{
			CheckNotDisposed();
			Picture clone = new Picture(colorSpace, bitDepth, width, height, resolution, format);
			// Same bit depth and size, so a flat copy of all elements takes every plane.
			Array.Copy(Data, clone.Data, Data.Length);
			return clone;
		}

		/// <summary>
		/// Copies the samples into a picture of the same size and planes, converting them to its bit depth.
		/// </summary>
		public void CopyTo(Picture picture)
		{
			Checks.CheckNotNull(picture, "picture");
			CheckNotDisposed();
			Checks.CheckTrue(picture.width == width && picture.height == height && picture.Planes == Planes,
				"The target picture must have the same size and planes.");
			// Equal depths copy raw values. Otherwise every sample passes through 0 to 1: 8-bit
			// 200 becomes 200 / 255 and then 16-bit 51400.
			if (picture.bitDepth == bitDepth)
			{
				Array.Copy(Data, picture.Data, Data.Length);
				return;
			}
			for (int p = 0; p < Planes; p++)
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						picture.SetSample(p, y, x, GetSample(p, y, x));
		}

		/// <summary>
		/// Converts the samples to another bit depth.
		/// </summary>
		public void ChangeBitDepth(BitDepth newBitDepth)
		{
			CheckNotDisposed();
			if (newBitDepth == bitDepth)
				return;
			// The clone must be taken before Allocate, which drops the current samples.
			Picture source = (Picture)Clone();
			Allocate(newBitDepth);
			source.CopyTo(this);
			source.Dispose();
		}

		/// <summary>
		/// Stretches the samples from their own smallest to their largest value over the full range.
		/// </summary>
		public void Normalize()
		{
			CheckNotDisposed();
			double minimum = double.MaxValue, maximum = double.MinValue;
			if (bitDepth == BitDepth.Bpp64Floating)
			{
				// floating pictures may hold values outside 0 to 1 before they are normalized
				foreach (double value in data64Floating)
				{
					minimum = System.Math.Min(minimum, value);
					maximum = System.Math.Max(maximum, value);
				}
				Stretch(minimum, maximum, 1d);
				return;
			}
			foreach (object value in Data)
			{
				// These are raw integer values, so the range matches what Normalize(minimum,
				// maximum) expects.
				double v = Convert.ToDouble(value);
				minimum = System.Math.Min(minimum, v);
				maximum = System.Math.Max(maximum, v);
			}
			Normalize(minimum, maximum);
		}

		/// <summary>
		/// Stretches the samples from <paramref name="minimum"/> to <paramref name="maximum"/>, raw values of the
		/// current bit depth, over the full range.
		/// </summary>
		public void Normalize(double minimum, double maximum)
		{
			CheckNotDisposed();
			double full;
			switch (bitDepth)
			{
				case BitDepth.Bpp8: full = byte.MaxValue; break;
				case BitDepth.Bpp16: full = ushort.MaxValue; break;
				case BitDepth.Bpp32: full = uint.MaxValue; break;
				default: full = 1d; break;
			}
			Stretch(minimum, maximum, full);
		}

		private void Stretch(double minimum, double maximum, double full)
		{
			// Equal minimum and maximum give scale 0, so every sample becomes 0 instead of
			// dividing by zero. For 8-bit data from 50 to 200, raw 125 gives 0.5, which is stored
			// as 128.
			double scale = maximum > minimum ? 1d / (maximum - minimum) : 0d;
			for (int p = 0; p < Planes; p++)
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
					{
						// Integer samples are brought back to raw units to match minimum and
						// maximum; results outside 0 to 1 are clamped by SetSample.
						double raw = bitDepth == BitDepth.Bpp64Floating ? data64Floating[p, y, x] : GetSample(p, y, x) * full;
						SetSample(p, y, x, (raw - minimum) * scale);
					}
		}

		/// <summary>
		/// Sets every sample to the specified 16-bit value, converted to the current bit depth.
		/// </summary>
		public void Fill(ushort value)
		{
			CheckNotDisposed();
			// The 16-bit value goes through 0 to 1, so 32768 fills an 8-bit picture with 128.
			double sample = GetValue64Floating(value);
			for (int p = 0; p < Planes; p++)
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						SetSample(p, y, x, sample);
		}

		public void Clear()
		{
			CheckNotDisposed();
			Array.Clear(Data, 0, Data.Length);
		}

		/// <summary>
		/// Sets every pixel to the color; gray pictures take its luminance.
		/// </summary>
		public void Clear(Color color)
		{
			CheckNotDisposed();
			// The gray weights sum to 1, so white gives 1 and black gives 0.
			double[] values = Planes == 1
				? new[] { (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255d }
				: new[] { color.R / 255d, color.G / 255d, color.B / 255d };
			for (int p = 0; p < Planes; p++)
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						SetSample(p, y, x, values[p]);
		}

		/// <summary>
		/// Creates a 24-bit bitmap of the picture.
		/// </summary>
		public Bitmap ToBitmap()
		{
			CheckNotDisposed();
			// Format24bppRgb keeps each pixel as blue, green, red bytes, which puts red at offset
			// 2.
			Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			bitmap.SetResolution((float)resolution, (float)resolution);
			BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			// Stride is padded to a multiple of 4 bytes, and the padding bytes stay 0.
			byte[] row = new byte[bits.Stride];
			// Gray pictures have last = 0, so all three channels read plane 0; three-plane
			// pictures read planes 0, 1 and 2 as red, green and blue.
			int last = Planes - 1;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					row[x * 3 + 2] = GetValue8(GetSample(0, y, x));
					row[x * 3 + 1] = GetValue8(GetSample(System.Math.Min(1, last), y, x));
					row[x * 3 + 0] = GetValue8(GetSample(last, y, x));
				}
				System.Runtime.InteropServices.Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
			}
			bitmap.UnlockBits(bits);
			return bitmap;
		}

		/// <summary>
		/// Copies a bitmap of the picture's size into the picture; gray pictures take its luminance.
		/// </summary>
		public void FromBitmap(Bitmap bitmap)
		{
			Checks.CheckNotNull(bitmap, "bitmap");
			CheckNotDisposed();
			Checks.CheckTrue(bitmap.Width == width && bitmap.Height == height, "The bitmap must have the picture's size.");
			// Locking as Format24bppRgb converts from the bitmap's own pixel format, so any bitmap
			// reads as blue, green, red bytes.
			BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			byte[] row = new byte[bits.Stride];
			for (int y = 0; y < height; y++)
			{
				System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
				for (int x = 0; x < width; x++)
				{
					double r = row[x * 3 + 2] / 255d, g = row[x * 3 + 1] / 255d, b = row[x * 3] / 255d;
					if (Planes == 1)
						SetSample(0, y, x, 0.299 * r + 0.587 * g + 0.114 * b);
					else
					{
						SetSample(0, y, x, r);
						SetSample(1, y, x, g);
						SetSample(2, y, x, b);
					}
				}
			}
			bitmap.UnlockBits(bits);
		}

		/// <summary>
		/// Creates an RGB picture of the bitmap.
		/// </summary>
		public static Picture FromBitmap(Bitmap bitmap, BitDepth bitDepth, double resolution, SupportedImageFormat format)
		{
			Checks.CheckNotNull(bitmap, "bitmap");
			// Undefined means 8 bits here.
			Picture picture = new Picture(ColorSpace.Rgb, bitDepth == BitDepth.Undefined ? BitDepth.Bpp8 : bitDepth,
				bitmap.Width, bitmap.Height, resolution, format);
			picture.FromBitmap(bitmap);
			return picture;
		}

		/// <summary>
		/// Only the sample arrays are released; afterwards every method that calls CheckNotDisposed
		/// throws.
		/// </summary>
		public void Dispose()
		{
			data8 = null;
			data16 = null;
			data32 = null;
			data64Floating = null;
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Files

		private static ReadOnlyCollection<ExtensionItem> GetExtensionItems(CodecSupport support)
		{
			List<ExtensionItem> items = new List<ExtensionItem>();
			foreach (Codec codec in codecs)
				foreach (ExtensionItem item in codec.SupportedExtensionItems)
					if ((item.CodecSupport & support) == support)
						items.Add(item);
			return items.AsReadOnly();
		}

		/// <summary>
		/// Gets the first writable extension item of the format, or <c>null</c> when none can write it.
		/// </summary>
		public static ExtensionItem GetExtensionItem(SupportedImageFormat format)
		{
			foreach (ExtensionItem item in ExtensionItemsSave)
				if (item.Format == format)
					return item;
			return null;
		}

		private static Codec GetCodec(SupportedImageFormat format, CodecSupport support)
		{
			foreach (Codec codec in codecs)
				foreach (ExtensionItem item in codec.SupportedExtensionItems)
					if (item.Format == format && (item.CodecSupport & support) == support)
						return codec;
			return null;
		}

		public static Picture FromFile(string path, BitDepth bitDepth, Size size)
		{
			return FromFile(path, bitDepth, size, new PictureLoadOptions());
		}

		/// <summary>
		/// Loads a picture, scaled down to fit into <paramref name="size"/> unless it is empty.
		/// </summary>
		/// <param name="bitDepth">The bit depth to decode to, or <see cref="BitDepth.Undefined"/> for the file's own.</param>
		/// <exception cref="PictureException">The file is missing or no codec can read it.</exception>
		public static Picture FromFile(string path, BitDepth bitDepth, Size size, PictureLoadOptions options)
		{
			Checks.CheckString(path, "path");
			if (!File.Exists(path))
				throw new PictureException(string.Format("The file '{0}' does not exist.", path));
			string extension = Path.GetExtension(path);
			// Codecs registered for the file's extension are tried first, then every other codec
			// once.
			List<Codec> candidates = new List<Codec>();
			foreach (ExtensionItem item in ExtensionItemsLoad)
				foreach (string itemExtension in item.Extensions)
					if (string.Equals(itemExtension, extension, StringComparison.OrdinalIgnoreCase))
						candidates.Add(GetCodec(item.Format, CodecSupport.Read));
			foreach (Codec codec in codecs)
				if (!candidates.Contains(codec))
					candidates.Add(codec);
			Exception error = null;
			// A PictureException from a codec stops the search at once. Any other exception, or a
			// null result, moves on to the next codec, and only the last such exception is kept.
			foreach (Codec codec in candidates)
			{
				Picture picture = null;
				try
				{
					picture = codec.Decode(path, bitDepth, size, options ?? new PictureLoadOptions());
				}
				catch (PictureException)
				{
					throw;
				}
				catch (Exception e)
				{
					error = e;
				}
				if (picture != null)
					return picture;
			}
			throw new PictureException(string.Format("The file '{0}' is not a picture that can be read.", path), error);
		}

		public void SaveImage(string path, SupportedImageFormat format)
		{
			ExtensionItem item = GetExtensionItem(format);
			// With no writable item, the declared set is None and the target stays Bpp8.
			SupportedBitDepths declared = item != null ? item.BitDepths : SupportedBitDepths.None;
			// The picture's own bit depth where the format holds it, else the deepest one it declares
			BitDepth target = BitDepth.Bpp8;
			// The cast relies on each BitDepth value equalling its SupportedBitDepths flag.
			// Enum.GetValues lists values in ascending order, so the loop keeps the last declared
			// one.
			if ((declared & (SupportedBitDepths)bitDepth) != 0)
				target = bitDepth;
			else
				foreach (BitDepth depth in Enum.GetValues(typeof(BitDepth)))
					if ((declared & (SupportedBitDepths)depth) != 0)
						target = depth;
			SaveImage(path, format, target);
		}

		public void SaveImage(string path, SupportedImageFormat format, BitDepth bitDepth)
		{
			SaveImage(path, format, bitDepth, new PictureSaveOptions());
		}

		/// <summary>
		/// Saves the picture in the format at the bit depth.
		/// </summary>
		/// <exception cref="PictureException">No codec writes the format, or writing failed.</exception>
		public void SaveImage(string path, SupportedImageFormat format, BitDepth bitDepth, PictureSaveOptions options)
		{
			Checks.CheckPath(path, "path");
			CheckNotDisposed();
			Codec codec = GetCodec(format, CodecSupport.Write);
			if (codec == null)
				throw new PictureException(string.Format(Codec.MessageErrorEncodingToFormatNotSupported, format));
			// FileMode.Create truncates an existing file before encoding starts.
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
				codec.Encode(this, stream, format, bitDepth, options ?? new PictureSaveOptions());
		}

		#endregion

		#region Sample conversions

		public static byte GetValue8(ushort value)
		{
			// Adding 128, about half of 257, rounds to the nearest value: 65535 gives 255 and
			// 32896 gives 128.
			return (byte)((value + 128) / 257);
		}

		public static byte GetValue8(uint value)
		{
			// 16843009 x 255 = uint.MaxValue, and 8421504 is about half of 16843009, so this
			// rounds to the nearest value. The sum is taken as ulong so that values near
			// uint.MaxValue do not wrap.
			return (byte)((value + 8421504UL) / 16843009UL);
		}

		public static byte GetValue8(double value)
		{
			return (byte)System.Math.Round(System.Math.Min(System.Math.Max(value, 0d), 1d) * byte.MaxValue);
		}

		public static ushort GetValue16(byte value)
		{
			// 255 x 257 = 65535, and GetValue8(ushort) maps every result back to the same byte.
			return (ushort)(value * 257);
		}

		public static ushort GetValue16(uint value)
		{
			// 65537 x 65535 = uint.MaxValue, and 32768 is half the divisor, so this rounds to the
			// nearest value.
			return (ushort)((value + 32768UL) / 65537UL);
		}

		public static ushort GetValue16(double value)
		{
			return (ushort)System.Math.Round(System.Math.Min(System.Math.Max(value, 0d), 1d) * ushort.MaxValue);
		}

		public static uint GetValue32(byte value)
		{
			// Repeats the byte in all four bytes: 0xAB becomes 0xABABABAB, so 255 gives
			// uint.MaxValue.
			return value * 16843009u;
		}

		public static uint GetValue32(ushort value)
		{
			// Repeats the value in both halves, so 65535 gives uint.MaxValue.
			return value * 65537u;
		}

		public static uint GetValue32(double value)
		{
			return (uint)System.Math.Round(System.Math.Min(System.Math.Max(value, 0d), 1d) * uint.MaxValue);
		}

		public static double GetValue64Floating(byte value)
		{
			return value / (double)byte.MaxValue;
		}

		public static double GetValue64Floating(ushort value)
		{
			return value / (double)ushort.MaxValue;
		}

		public static double GetValue64Floating(uint value)
		{
			return value / (double)uint.MaxValue;
		}

		#endregion
	}
}
