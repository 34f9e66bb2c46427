using System;
using System.IO;
using System.Net;
using System.Text;

namespace ComponentOwl.Core
{
	/// <summary>
	/// Stream and network helpers.
	/// </summary>
	public static class IOUtils
	{
		/// <summary>
		/// 81920 bytes stays below the 85000-byte large object heap threshold.
		/// </summary>
		private const int BufferSize = 81920;

		/// <summary>
		/// Copies the rest of the source stream to the target stream.
		/// </summary>
		public static void CopyStream(Stream source, Stream target)
		{
			Checks.CheckNotNull(source, "source");
			Checks.CheckNotNull(target, "target");
			byte[] buffer = new byte[BufferSize];
			int count;
			// Copying starts at the current position and runs until Read returns 0; the target is
			// neither flushed nor rewound.
			while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
				target.Write(buffer, 0, count);
		}

		/// <summary>
		/// Posts the request, encoded in UTF-8, to http://<paramref name="hostName"/><paramref name="path"/> and reads the answer.
		/// </summary>
		/// <param name="credentials">The credentials for the server, or <c>null</c> to use the default ones.</param>
		/// <returns><c>true</c> if the server answered; <c>false</c> if it could not be reached or answered with an HTTP error.</returns>
		public static bool GetWebResponse(string hostName, string path, string request, NetworkCredential credentials, out string response)
		{
			Checks.CheckString(hostName, "hostName");
			Checks.CheckNotNull(path, "path");
			Checks.CheckNotNull(request, "request");
			response = null;
			try
			{
				// path is appended as is, so it needs its own leading slash.
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create("http://" + hostName + path);
				webRequest.Method = "POST";
				webRequest.ContentType = "text/xml; charset=utf-8";
				if (credentials != null)
					webRequest.Credentials = credentials;
				else
					webRequest.UseDefaultCredentials = true;
				byte[] body = Encoding.UTF8.GetBytes(request);
				// The length is in bytes, not characters, and a non-ASCII character takes two or
				// more bytes.
				webRequest.ContentLength = body.Length;
				using (Stream stream = webRequest.GetRequestStream())
					stream.Write(body, 0, body.Length);
				// HTTP error statuses surface here as WebException and return false with response
				// left null; other exceptions, such as one for a malformed host name, propagate.
				using (WebResponse webResponse = webRequest.GetResponse())
				using (StreamReader reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
					response = reader.ReadToEnd();
				return true;
			}
			catch (WebException)
			{
				return false;
			}
			catch (IOException)
			{
				return false;
			}
		}
	}
}
