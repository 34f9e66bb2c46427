using CalneDor.Core.Imaging.Data;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Commands
{
	/// <summary>
	/// An input or output of a <see cref="PictureJob"/>: a picture in memory, a file's browser item, or both.
	/// </summary>
	public sealed class PictureItem
	{
		private readonly Picture picture;
		private readonly MetadataBrowserItem browserItem;

		public Picture Picture
		{
			get { return picture; }
		}

		public MetadataBrowserItem BrowserItem
		{
			get { return browserItem; }
		}

		/// <summary>
		/// An item built here has a picture and no browser item.
		/// </summary>
		public PictureItem(Picture picture)
		{
			Checks.CheckNotNull(picture, "picture");
			this.picture = picture;
		}

		/// <summary>
		/// Creates an item of a file whose picture is not loaded.
		/// </summary>
		public PictureItem(ImageBrowserItem browserItem)
		{
			Checks.CheckNotNull(browserItem, "browserItem");
			// An item built here has no picture until the job loads one.
			this.browserItem = browserItem;
		}
	}
}
