/*
 * Holds an immutable description of one file format a codec handles: its name, extensions, format,
 * declared bit depths, codec type and read or write support, all fixed at construction and exposed
 * read-only.
 */
using System.Collections.ObjectModel;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// A file format that a codec reads or writes, with its file extensions (each with its leading dot).
	/// </summary>
	public sealed class ExtensionItem
	{
		private readonly string name;
		private readonly ReadOnlyCollection<string> extensions;
		private readonly SupportedImageFormat format;
		private readonly SupportedBitDepths bitDepths;
		private readonly CodecType codecType;
		private readonly CodecSupport codecSupport;

		public string Name
		{
			get { return name; }
		}

		public ReadOnlyCollection<string> Extensions
		{
			get { return extensions; }
		}

		public SupportedImageFormat Format
		{
			get { return format; }
		}

		public SupportedBitDepths BitDepths
		{
			get { return bitDepths; }
		}

		public CodecType CodecType
		{
			get { return codecType; }
		}

		public CodecSupport CodecSupport
		{
			get { return codecSupport; }
		}

		public ExtensionItem(string name, string[] extensions, SupportedImageFormat format, SupportedBitDepths bitDepths,
			CodecType codecType, CodecSupport codecSupport)
		{
			Checks.CheckNotNull(name, "name");
			Checks.CheckCollection(extensions, "extensions");
			this.name = name;
			// The array is copied before wrapping, so changing the caller's array afterwards does
			// not alter Extensions.
			this.extensions = new ReadOnlyCollection<string>((string[])extensions.Clone());
			this.format = format;
			this.bitDepths = bitDepths;
			this.codecType = codecType;
			this.codecSupport = codecSupport;
		}

		public override string ToString()
		{
			// Returns only the name, not the extensions.
			return name;
		}
	}
}
