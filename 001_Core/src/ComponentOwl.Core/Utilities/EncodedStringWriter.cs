using System.IO;
using System.Text;

namespace ComponentOwl.Core
{
	/// <summary>
	/// A <see cref="StringWriter"/> that reports the specified encoding, so that XML written to it declares that encoding.
	/// </summary>
	public sealed class EncodedStringWriter : StringWriter
	{
		private readonly Encoding encoding;

		/// <summary>
		/// StringWriter otherwise reports UTF-16; XmlWriter reads this property to choose the
		/// declared encoding.
		/// </summary>
		public override Encoding Encoding
		{
			get { return encoding; }
		}

		public EncodedStringWriter(StringBuilder builder, Encoding encoding)
			: base(builder)
		{
			Checks.CheckNotNull(encoding, "encoding");
			this.encoding = encoding;
		}
	}
}
