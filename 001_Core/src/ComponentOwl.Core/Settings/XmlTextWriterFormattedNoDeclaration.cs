/*
 * An XmlTextWriter that indents its output and writes no XML declaration: each constructor sets
 * indented formatting, and both WriteStartDocument overloads do nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ComponentOwl.Core.Settings
{
	internal sealed class XmlTextWriterFormattedNoDeclaration : XmlTextWriter
	{
		/// <summary>
		/// This hides rather than overrides the base property, so the throwing setter applies only
		/// to references typed as this class.
		/// </summary>
		new public Formatting Formatting
		{
			get
			{
				return base.Formatting;
			}
			set
			{
				throw new InvalidOperationException("'Formatting' property not intented to change in this XmlTextWriter.");
			}
		}

		public XmlTextWriterFormattedNoDeclaration(Stream stream, Encoding encoding)
			: base(stream, encoding)
		{
			Initialize();
		}

		public XmlTextWriterFormattedNoDeclaration(string filename, Encoding encoding)
			: base(filename, encoding)
		{
			Initialize();
		}

		public XmlTextWriterFormattedNoDeclaration(TextWriter textWriter)
			: base(textWriter)
		{
			Initialize();
		}

		public override void WriteStartDocument()
		{
		}

		public override void WriteStartDocument(bool standalone)
		{
		}
		
		private void Initialize()
		{
			base.Formatting = Formatting.Indented;
		}
	}
}
