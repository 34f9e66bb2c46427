// Stand-in for the FreeImage .NET wrapper (not served by any registry): the FreeImage functions that the
// codec and the metadata handler call, handed to Debian's native FreeImage (libfreeimage3) through
// P/Invoke, with the signatures of its libfreeimage-dev header.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
	public static class FreeImage
	{
		private const string Library = "libfreeimage.so.3";

		[DllImport(Library, EntryPoint = "FreeImage_GetFileType")]
		public static extern FREE_IMAGE_FORMAT GetFileType(string filename, int size);

		[DllImport(Library, EntryPoint = "FreeImage_GetFIFFromFilename")]
		public static extern FREE_IMAGE_FORMAT GetFIFFromFilename(string filename);

		[DllImport(Library, EntryPoint = "FreeImage_Load")]
		public static extern FIBITMAP Load(FREE_IMAGE_FORMAT fif, string filename, FREE_IMAGE_LOAD_FLAGS flags);

		[DllImport(Library, EntryPoint = "FreeImage_Save")]
		public static extern bool Save(FREE_IMAGE_FORMAT fif, FIBITMAP dib, string filename, FREE_IMAGE_SAVE_FLAGS flags);

		[DllImport(Library, EntryPoint = "FreeImage_Unload")]
		public static extern void Unload(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetWidth")]
		public static extern uint GetWidth(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetHeight")]
		public static extern uint GetHeight(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetBPP")]
		public static extern uint GetBPP(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetImageType")]
		public static extern FREE_IMAGE_TYPE GetImageType(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetColorType")]
		public static extern FREE_IMAGE_COLOR_TYPE GetColorType(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetColorsUsed")]
		public static extern uint GetColorsUsed(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetDotsPerMeterX")]
		public static extern uint GetDotsPerMeterX(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_GetDotsPerMeterY")]
		public static extern uint GetDotsPerMeterY(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_SetDotsPerMeterX")]
		public static extern void SetDotsPerMeterX(FIBITMAP dib, uint res);

		[DllImport(Library, EntryPoint = "FreeImage_SetDotsPerMeterY")]
		public static extern void SetDotsPerMeterY(FIBITMAP dib, uint res);

		[DllImport(Library, EntryPoint = "FreeImage_GetScanLine")]
		public static extern IntPtr GetScanLine(FIBITMAP dib, int scanline);

		[DllImport(Library, EntryPoint = "FreeImage_Allocate")]
		public static extern FIBITMAP Allocate(int width, int height, int bpp, uint red_mask, uint green_mask, uint blue_mask);

		[DllImport(Library, EntryPoint = "FreeImage_AllocateT")]
		public static extern FIBITMAP AllocateT(FREE_IMAGE_TYPE type, int width, int height, int bpp, uint red_mask, uint green_mask, uint blue_mask);

		[DllImport(Library, EntryPoint = "FreeImage_ConvertTo24Bits")]
		public static extern FIBITMAP ConvertTo24Bits(FIBITMAP dib);

		[DllImport(Library, EntryPoint = "FreeImage_Rescale")]
		public static extern FIBITMAP Rescale(FIBITMAP dib, int dst_width, int dst_height, FREE_IMAGE_FILTER filter);

		[DllImport(Library, EntryPoint = "FreeImage_FIFSupportsReading")]
		public static extern bool FIFSupportsReading(FREE_IMAGE_FORMAT fif);

		[DllImport(Library, EntryPoint = "FreeImage_FIFSupportsWriting")]
		public static extern bool FIFSupportsWriting(FREE_IMAGE_FORMAT fif);

		[DllImport(Library, EntryPoint = "FreeImage_FIFSupportsExportBPP")]
		public static extern bool FIFSupportsExportBPP(FREE_IMAGE_FORMAT fif, int bpp);

		[DllImport(Library, EntryPoint = "FreeImage_FIFSupportsExportType")]
		public static extern bool FIFSupportsExportType(FREE_IMAGE_FORMAT fif, FREE_IMAGE_TYPE type);

		// These two return FreeImage's own static text, which must not be freed: read them as pointers.
		[DllImport(Library, EntryPoint = "FreeImage_GetFIFExtensionList")]
		private static extern IntPtr GetFIFExtensionListNative(FREE_IMAGE_FORMAT fif);

		[DllImport(Library, EntryPoint = "FreeImage_GetFIFDescription")]
		private static extern IntPtr GetFIFDescriptionNative(FREE_IMAGE_FORMAT fif);

		[DllImport(Library, EntryPoint = "FreeImage_OpenMemory")]
		private static extern IntPtr OpenMemory(byte[] data, uint size_in_bytes);

		[DllImport(Library, EntryPoint = "FreeImage_OpenMemory")]
		private static extern IntPtr OpenMemory(IntPtr data, uint size_in_bytes);

		[DllImport(Library, EntryPoint = "FreeImage_CloseMemory")]
		private static extern void CloseMemory(IntPtr stream);

		[DllImport(Library, EntryPoint = "FreeImage_GetFileTypeFromMemory")]
		private static extern FREE_IMAGE_FORMAT GetFileTypeFromMemory(IntPtr stream, int size);

		[DllImport(Library, EntryPoint = "FreeImage_LoadFromMemory")]
		private static extern FIBITMAP LoadFromMemory(FREE_IMAGE_FORMAT fif, IntPtr stream, FREE_IMAGE_LOAD_FLAGS flags);

		[DllImport(Library, EntryPoint = "FreeImage_SaveToMemory")]
		private static extern bool SaveToMemory(FREE_IMAGE_FORMAT fif, FIBITMAP dib, IntPtr stream, FREE_IMAGE_SAVE_FLAGS flags);

		[DllImport(Library, EntryPoint = "FreeImage_AcquireMemory")]
		private static extern bool AcquireMemory(IntPtr stream, out IntPtr data, out uint size_in_bytes);

		public static string GetFIFExtensionList(FREE_IMAGE_FORMAT fif)
		{
			return Marshal.PtrToStringAnsi(GetFIFExtensionListNative(fif)) ?? string.Empty;
		}

		public static string GetFIFDescription(FREE_IMAGE_FORMAT fif)
		{
			return Marshal.PtrToStringAnsi(GetFIFDescriptionNative(fif)) ?? string.Empty;
		}

		/// <summary>
		/// Loads a file in whatever format its content or, failing that, its name tells.
		/// </summary>
		public static FIBITMAP LoadEx(string filename, FREE_IMAGE_LOAD_FLAGS flags)
		{
			// This stub does not check that the file exists, so a missing file simply goes on to
			// the name-based guess and then to Load, whereas the wrapper's LoadEx throws
			// FileNotFoundException for it.
			FREE_IMAGE_FORMAT fif = GetFileType(filename, 0);
			if (fif == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
				fif = GetFIFFromFilename(filename);
			if (fif == FREE_IMAGE_FORMAT.FIF_UNKNOWN || !FIFSupportsReading(fif))
				return FIBITMAP.Zero;
			return Load(fif, filename, flags);
		}

		/// <summary>
		/// Loads the rest of the stream; <paramref name="format"/> gives the format when it is known, and receives the one found.
		/// </summary>
		public static FIBITMAP LoadFromStream(Stream stream, FREE_IMAGE_LOAD_FLAGS flags, ref FREE_IMAGE_FORMAT format)
		{
			// A null stream fails with NullReferenceException at CopyTo in this stub, where the
			// wrapper throws ArgumentNullException; the whole rest of the stream is buffered in
			// memory before decoding.
			MemoryStream buffer = new MemoryStream();
			stream.CopyTo(buffer);
			byte[] data = buffer.ToArray();
			IntPtr memory = OpenMemory(data, (uint)data.Length);
			try
			{
				if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
					format = GetFileTypeFromMemory(memory, data.Length);
				if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
					return FIBITMAP.Zero;
				return LoadFromMemory(format, memory, flags);
			}
			finally
			{
				CloseMemory(memory);
			}
		}

		/// <summary>
		/// Encodes the bitmap in the format and writes it to the stream.
		/// </summary>
		public static bool SaveToStream(FIBITMAP dib, Stream stream, FREE_IMAGE_FORMAT fif, FREE_IMAGE_SAVE_FLAGS flags)
		{
			// This stub makes no null checks on the bitmap or the stream, whereas the wrapper's
			// SaveToStream throws ArgumentNullException for either.
			IntPtr memory = OpenMemory(IntPtr.Zero, 0);
			try
			{
				IntPtr data;
				uint size;
				if (!SaveToMemory(fif, dib, memory, flags) || !AcquireMemory(memory, out data, out size))
					return false;
				byte[] bytes = new byte[size];
				Marshal.Copy(data, bytes, 0, (int)size);
				stream.Write(bytes, 0, bytes.Length);
				return true;
			}
			finally
			{
				CloseMemory(memory);
			}
		}
	}
}
