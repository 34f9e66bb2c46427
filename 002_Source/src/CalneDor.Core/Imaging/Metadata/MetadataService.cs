/*
 * Fills a metadata collection for one file in three steps: first the file system facts, then the
 * pixel size and format that FreeImage reads from the picture header, then the tags of each
 * handler that accepts that format. Tags set earlier win, so handler values never replace file or
 * header values, and the first handler takes precedence over the second.
 */
using System.IO;
using ComponentOwl.Core.Collections;
using CalneDor.Core.Pictures;
using FreeImageAPI;

namespace CalneDor.Core.Imaging.Metadata
{
	/// <summary>
	/// Reads the metadata of picture files through the metadata handlers.
	/// </summary>
	public static class MetadataService
	{
		private static readonly MetadataHandler[] handlers = { new FreeImageMetadataHandler(), new ExiftoolMetadataHandler() };

		/// <summary>
		/// Adds the file's tags to the collection: its path, name, size and picture size, and what the
		/// handlers that read its format find.
		/// </summary>
		/// <exception cref="PictureException">The file is missing.</exception>
		public static void LoadMetadata(string path, ref MetadataCollection metadata)
		{
			Checks.CheckString(path, "path");
			if (metadata == null)
				metadata = new MetadataCollection();
			FileInfo file = new FileInfo(path);
			if (!file.Exists)
				throw new PictureException(string.Format("The file '{0}' does not exist.", path));
			metadata.SetTag(new MetadataTag(TagKey.Path, file.FullName));
			metadata.SetTag(new MetadataTag(TagKey.Filename, file.Name));
			metadata.SetTag(new MetadataTag(TagKey.Extension, file.Extension));
			metadata.SetTag(new MetadataTag(TagKey.FileSize, file.Length));
			metadata.SetTag(new MetadataTag(TagKey.LastWrite, file.LastWriteTimeUtc));

			// Only the header is read, so width and height come without decoding pixels; a null
			// result leaves the format Unknown and sets no size or format tags, yet the handlers
			// are still asked.
			FIBITMAP header = FreeImage.LoadEx(path, FREE_IMAGE_LOAD_FLAGS.LOAD_NOPIXELS);
			SupportedImageFormat format = SupportedImageFormat.Unknown;
			if (!header.IsNull)
			{
				metadata.SetTag(new MetadataTag(TagKey.ImageWidth, (long)FreeImage.GetWidth(header)));
				metadata.SetTag(new MetadataTag(TagKey.ImageHeight, (long)FreeImage.GetHeight(header)));
				FreeImage.Unload(header);
				// When several items list the lowercased extension, the last one wins.
				foreach (ExtensionItem item in Picture.ExtensionItemsLoad)
					if (item.Extensions.Contains(file.Extension.ToLowerInvariant()))
						format = item.Format;
				metadata.SetTag(new MetadataTag(TagKey.ImageFormat, format));
			}

			foreach (MetadataHandler handler in handlers)
			{
				if (!handler.CanReadFormat(format))
					continue;
				Set<RawTag> tags = new Set<RawTag>();
				if (!handler.ReadTags(path, ref tags))
					continue;
				foreach (RawTag tag in tags)
					if (tag.Key != TagKey.Undefined && !metadata.ContainsTag(tag.Key))
						metadata.SetTag(new MetadataTag(tag.Key, tag.Value));
			}
		}
	}
}
