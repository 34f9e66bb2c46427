/*
 * Wraps picture items in two collections: a mutable one that owns its items' pictures and disposes
 * them, and a read-only copy that holds a job's inputs. PictureJob disposes either kind by passing
 * the items to a PictureItemCollection and calling Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Commands
{
	/// <summary>
	/// Picture items that own their pictures: <see cref="Dispose"/> disposes them.
	/// </summary>
	public class PictureItemCollection : Collection<PictureItem>, IDisposable
	{
		public PictureItemCollection()
		{
		}

		public PictureItemCollection(Picture[] pictures)
		{
			Checks.CheckNotNull(pictures, "pictures");
			foreach (Picture picture in pictures)
				Add(new PictureItem(picture));
		}

		public PictureItemCollection(IEnumerable<PictureItem> items)
		{
			Checks.CheckNotNull(items, "items");
			foreach (PictureItem item in items)
				Add(item);
		}

		public void Dispose()
		{
			// Browser-only items have no picture and are skipped; the clear makes a repeated
			// Dispose do nothing.
			foreach (PictureItem item in this)
				if (item.Picture != null)
					item.Picture.Dispose();
			Clear();
		}
	}

	/// <summary>
	/// The input items of a <see cref="PictureJob"/>.
	/// </summary>
	public class ReadOnlyPictureItemCollection : ReadOnlyCollection<PictureItem>
	{
		public ReadOnlyPictureItemCollection(IList<PictureItem> items)
			: base(new List<PictureItem>(items))
		{
		}

		public ReadOnlyPictureItemCollection(Picture[] pictures)
			: base(new PictureItemCollection(pictures))
		{
		}
	}
}
