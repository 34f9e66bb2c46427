/*
 * Defines the shared shape of a picture codec: each one lists the extension items it supports,
 * guesses a format from a file, and decodes a stream. Writing, indexed writing and size-targeted
 * optimizing are optional and by default throw a PictureException naming the format. Picture tries
 * its codecs in turn and treats a null decode as a cue to try the next one.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// Reads and writes pictures in the formats it lists; <see cref="Picture"/> holds the codecs.
	/// </summary>
	internal abstract class Codec
	{
		internal const string MessageErrorUnsupportedFormat = "The image format is not supported.";
		/// <summary>
		/// The encoding message takes the format as its only placeholder.
		/// </summary>
		internal const string MessageErrorEncodingToFormatNotSupported = "Encoding to the format '{0}' is not supported.";
		internal const string MessageErrorUnableEncode = "The picture could not be encoded.";

		protected abstract CodecType Type { get; }

		internal abstract ReadOnlyCollection<ExtensionItem> SupportedExtensionItems { get; }

		internal abstract SupportedImageFormat GetFormatFromFile(string path);

		/// <summary>
		/// Decodes a file; returns <c>null</c> when the codec cannot read it.
		/// </summary>
		internal virtual Picture Decode(string path, BitDepth preferredBitDepth, Size thumbnailSize, PictureLoadOptions options)
		{
			// The file is opened read-only while allowing other readers and is closed once the
			// stream overload returns or throws; that overload also gets the format this codec
			// reads from the path.
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				return Decode(stream, GetFormatFromFile(path), preferredBitDepth, thumbnailSize, options);
		}

		internal abstract Picture Decode(Stream stream, SupportedImageFormat suggestedFormat, BitDepth preferredBitDepth,
			Size thumbnailSize, PictureLoadOptions options);

		internal virtual void Encode(Picture picture, Stream stream, SupportedImageFormat format, BitDepth bitDepth, PictureSaveOptions options)
		{
			throw new PictureException(string.Format(MessageErrorEncodingToFormatNotSupported, format));
		}

		internal virtual void EncodeIndexed(string path, byte[,] indexMap, Color[] palette, SupportedImageFormat format, double resolution)
		{
			throw new PictureException(string.Format(MessageErrorEncodingToFormatNotSupported, format));
		}

		internal virtual Stream Optimize(Picture picture, SupportedImageFormat format, BitDepth bitDepth,
			long projectedFileSize, short minimumQuality, short maximumQuality)
		{
			throw new PictureException(string.Format(MessageErrorEncodingToFormatNotSupported, format));
		}
	}
}
