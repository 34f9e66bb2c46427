using FreeImageAPI;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// How pictures are decoded.
	/// </summary>
	public sealed class PictureLoadOptions
	{
		private bool fast;

		/// <summary>
		/// Gets whether decoding may trade quality for speed (JPEG's fast DCT, a RAW file's embedded preview).
		/// </summary>
		public bool IsFast
		{
			get { return fast; }
		}

		/// <summary>
		/// This is one way: nothing clears the flag once it is set.
		/// </summary>
		public void SetFast()
		{
			fast = true;
		}

		/// <summary>
		/// Only JPEG and RAW read the fast flag; every other format loads with default flags.
		/// </summary>
		internal FREE_IMAGE_LOAD_FLAGS GetFlags(FREE_IMAGE_FORMAT format)
		{
			switch (format)
			{
				case FREE_IMAGE_FORMAT.FIF_JPEG:
					return fast ? FREE_IMAGE_LOAD_FLAGS.JPEG_FAST : FREE_IMAGE_LOAD_FLAGS.JPEG_ACCURATE;
				case FREE_IMAGE_FORMAT.FIF_RAW:
					return fast ? FREE_IMAGE_LOAD_FLAGS.RAW_PREVIEW : FREE_IMAGE_LOAD_FLAGS.RAW_DISPLAY;
				default:
					return FREE_IMAGE_LOAD_FLAGS.DEFAULT;
			}
		}
	}
}
