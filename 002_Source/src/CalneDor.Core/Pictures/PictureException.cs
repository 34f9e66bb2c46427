using System;

namespace CalneDor.Core.Pictures
{
	/// <summary>
	/// A picture could not be read, decoded or written.
	/// </summary>
	[Serializable]
	public class PictureException : Exception
	{
		public PictureException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// FromFile wraps the last codec error here.
		/// </summary>
		public PictureException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
