// Stand-in for the FreeImage .NET wrapper (not served by any registry): a handle to a native FreeImage bitmap.
using System;

namespace FreeImageAPI
{
	public struct FIBITMAP
	{
		public static readonly FIBITMAP Zero = new FIBITMAP();

		internal IntPtr Handle;

		public bool IsNull
		{
			get { return Handle == IntPtr.Zero; }
		}
	}
}
