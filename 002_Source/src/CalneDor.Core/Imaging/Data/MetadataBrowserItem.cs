using CalneDor.Core.Imaging.Metadata;

namespace CalneDor.Core.Imaging.Data
{
	/// <summary>
	/// A file and its metadata.
	/// </summary>
	public class MetadataBrowserItem
	{
		private readonly string path;
		private readonly MetadataCollection metadata;

		public string Path
		{
			get { return path; }
		}

		public MetadataCollection Metadata
		{
			get { return metadata; }
		}

		/// <summary>
		/// Path and metadata are checked once here, and the fields are readonly, so an item never
		/// changes after it is built.
		/// </summary>
		public MetadataBrowserItem(string path, MetadataCollection metadata)
		{
			Checks.CheckString(path, "path");
			Checks.CheckNotNull(metadata, "metadata");
			this.path = path;
			this.metadata = metadata;
		}
	}

	/// <summary>
	/// A picture file and its metadata.
	/// </summary>
	public class ImageBrowserItem : MetadataBrowserItem
	{
		public ImageBrowserItem(string path, MetadataCollection metadata)
			: base(path, metadata)
		{
		}
	}
}
