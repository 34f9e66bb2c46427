// Stand-in for the FreeImage .NET wrapper (not served by any registry): the metadata of a bitmap, read
// through Debian's native FreeImage (libfreeimage3) with the signatures of its libfreeimage-dev header.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
	public struct FIRational
	{
		public int Numerator { get; set; }
		public int Denominator { get; set; }
	}

	public struct FIURational
	{
		public uint Numerator { get; set; }
		public uint Denominator { get; set; }
	}
}

namespace FreeImageAPI.Metadata
{
	/// <summary>
	/// The metadata models of a bitmap that hold tags.
	/// </summary>
	public class ImageMetadata : IEnumerable<MetadataModel>
	{
		private readonly List<MetadataModel> models = new List<MetadataModel>();

		public ImageMetadata(FIBITMAP dib)
		{
			foreach (FREE_IMAGE_MDMODEL model in Enum.GetValues(typeof(FREE_IMAGE_MDMODEL)))
			{
				MetadataModel metadataModel = new MetadataModel(model, dib);
				// This stub drops models that have no tags, so enumeration yields only models with
				// at least one tag, whereas the wrapper's ImageMetadata(dib) keeps empty models
				// unless it is built with hideEmptyModels set.
				if (metadataModel.Count > 0)
					models.Add(metadataModel);
			}
		}

		public IEnumerator<MetadataModel> GetEnumerator()
		{
			return models.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// The tags of one metadata model of a bitmap, copied out of FreeImage when it is created.
	/// </summary>
	public class MetadataModel : IEnumerable<MetadataTag>
	{
		private const string Library = "libfreeimage.so.3";

		[DllImport(Library, EntryPoint = "FreeImage_FindFirstMetadata")]
		private static extern IntPtr FindFirstMetadata(FREE_IMAGE_MDMODEL model, FIBITMAP dib, out IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_FindNextMetadata")]
		private static extern bool FindNextMetadata(IntPtr mdhandle, out IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_FindCloseMetadata")]
		private static extern void FindCloseMetadata(IntPtr mdhandle);

		[DllImport(Library, EntryPoint = "FreeImage_GetTagID")]
		private static extern ushort GetTagID(IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_GetTagType")]
		private static extern FREE_IMAGE_MDTYPE GetTagType(IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_GetTagCount")]
		private static extern uint GetTagCount(IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_GetTagLength")]
		private static extern uint GetTagLength(IntPtr tag);

		[DllImport(Library, EntryPoint = "FreeImage_GetTagValue")]
		private static extern IntPtr GetTagValue(IntPtr tag);

		private readonly FREE_IMAGE_MDMODEL model;
		private readonly List<MetadataTag> tags = new List<MetadataTag>();

		public FREE_IMAGE_MDMODEL Model
		{
			get { return model; }
		}

		public int Count
		{
			get { return tags.Count; }
		}

		public MetadataModel(FREE_IMAGE_MDMODEL model, FIBITMAP dib)
		{
			this.model = model;
			IntPtr tag;
			IntPtr handle = FindFirstMetadata(model, dib, out tag);
			if (handle == IntPtr.Zero)
				return;
			do
			{
				FREE_IMAGE_MDTYPE type = GetTagType(tag);
				tags.Add(new MetadataTag(GetTagID(tag), type, ReadValue(type, GetTagValue(tag), (int)GetTagCount(tag), (int)GetTagLength(tag))));
			}
			while (FindNextMetadata(handle, out tag));
			FindCloseMetadata(handle);
		}

		private static object ReadValue(FREE_IMAGE_MDTYPE type, IntPtr value, int count, int length)
		{
			switch (type)
			{
				case FREE_IMAGE_MDTYPE.FIDT_ASCII:
					return Marshal.PtrToStringAnsi(value, length);
				case FREE_IMAGE_MDTYPE.FIDT_SHORT:
					return Read<ushort>(value, count, 2, (p, i) => (ushort)Marshal.ReadInt16(p, i));
				case FREE_IMAGE_MDTYPE.FIDT_SSHORT:
					return Read<short>(value, count, 2, Marshal.ReadInt16);
				case FREE_IMAGE_MDTYPE.FIDT_LONG:
					return Read<uint>(value, count, 4, (p, i) => (uint)Marshal.ReadInt32(p, i));
				case FREE_IMAGE_MDTYPE.FIDT_SLONG:
					return Read<int>(value, count, 4, Marshal.ReadInt32);
				case FREE_IMAGE_MDTYPE.FIDT_SBYTE:
					return Read<sbyte>(value, count, 1, (p, i) => (sbyte)Marshal.ReadByte(p, i));
				case FREE_IMAGE_MDTYPE.FIDT_FLOAT:
					return Read<float>(value, count, 4, (p, i) => BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p, i)), 0));
				case FREE_IMAGE_MDTYPE.FIDT_DOUBLE:
					return Read<double>(value, count, 8, (p, i) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, i)));
				case FREE_IMAGE_MDTYPE.FIDT_RATIONAL:
					return Read<FIURational>(value, count, 8, (p, i) => new FIURational { Numerator = (uint)Marshal.ReadInt32(p, i), Denominator = (uint)Marshal.ReadInt32(p, i + 4) });
				case FREE_IMAGE_MDTYPE.FIDT_SRATIONAL:
					return Read<FIRational>(value, count, 8, (p, i) => new FIRational { Numerator = Marshal.ReadInt32(p, i), Denominator = Marshal.ReadInt32(p, i + 4) });
				default:
					return Read<byte>(value, length, 1, Marshal.ReadByte);
			}
		}

		private static T[] Read<T>(IntPtr value, int count, int size, Func<IntPtr, int, T> read)
		{
			T[] values = new T[count];
			for (int i = 0; i < count; i++)
				values[i] = read(value, i * size);
			return values;
		}

		public IEnumerator<MetadataTag> GetEnumerator()
		{
			return tags.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// A metadata tag: its id, type and value, an array of the type's values (text for ASCII).
	/// </summary>
	public class MetadataTag
	{
		private readonly ushort id;
		private readonly FREE_IMAGE_MDTYPE type;
		private readonly object value;

		public ushort ID
		{
			get { return id; }
		}

		public FREE_IMAGE_MDTYPE Type
		{
			get { return type; }
		}

		public object Value
		{
			get { return value; }
		}

		public MetadataTag(ushort id, FREE_IMAGE_MDTYPE type, object value)
		{
			this.id = id;
			this.type = type;
			this.value = value;
		}
	}
}
