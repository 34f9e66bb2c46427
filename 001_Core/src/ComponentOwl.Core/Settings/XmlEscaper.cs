/*
 * Converts between plain text and its XML-escaped form by writing to and reading from one reused
 * element, so each call overwrites the previous content.
 */
using System.Xml;

namespace ComponentOwl.Core.Settings
{
	internal sealed class XmlEscaper
	{
		private readonly XmlDocument document;
		private readonly XmlElement tempElement;
		
		public XmlEscaper()
		{
			document = new XmlDocument();
			tempElement = document.CreateElement("temp");
		}
		
		public string Escape(string xmlString)
		{
			if (string.IsNullOrEmpty(xmlString))
				return xmlString;
			
			tempElement.InnerText = xmlString;
			// Example: "a<b & c" comes back as "a&lt;b &amp; c".
			return tempElement.InnerXml;
		}
		
		public string Unescape(string escapedString)
		{
			if (string.IsNullOrEmpty(escapedString))
				return escapedString;
			
			// The input is parsed as markup, so tags are dropped and only their text is returned;
			// for example, "<b>x</b>" gives "x".
			tempElement.InnerXml = escapedString;
			return tempElement.InnerText;
		}
	}
}
