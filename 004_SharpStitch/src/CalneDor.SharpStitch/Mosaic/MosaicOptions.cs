/*
 * Holds the single transform type a mosaic is built with and reads or writes it as an XML element
 * named MosaicOptions that carries it in a transformType attribute.
 */
using System;
using System.Xml;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// The options a mosaic is built with: the kind of transform between its pictures.
	/// </summary>
	public sealed class MosaicOptions
	{
		public const string XmlNodeName = "MosaicOptions";

		private readonly TransformType transformType;

		public TransformType TransformType
		{
			get { return transformType; }
		}

		public bool IsEmpty
		{
			get { return transformType == TransformType.Undefined; }
		}

		public MosaicOptions(TransformType transformType)
		{
			this.transformType = transformType;
		}

		public static MosaicOptions FromXml(XmlNode nodeMosaicOptions)
		{
			Checks.CheckNotNull(nodeMosaicOptions, "nodeMosaicOptions");
			XmlAttribute attribute = nodeMosaicOptions.Attributes["transformType"];
			TransformType transformType;
			// Enum.TryParse is case-sensitive here and also accepts numeric text such as "7", so
			// IsDefined is what rejects numbers that name no member; the text "Undefined" still
			// passes and gives empty options.
			if (attribute == null || !Enum.TryParse(attribute.Value, out transformType) || !Enum.IsDefined(typeof(TransformType), transformType))
				throw new SharpStitchException(string.Format("<{0}> node must have a valid transformType attribute", XmlNodeName));
			return new MosaicOptions(transformType);
		}

		public void ToXml(XmlTextWriter writer)
		{
			Checks.CheckNotNull(writer, "writer");
			writer.WriteStartElement(XmlNodeName);
			// ToString writes the member name, which FromXml parses back; a value outside the enum
			// would be written as a number and rejected when read.
			writer.WriteAttributeString("transformType", transformType.ToString());
			writer.WriteEndElement();
		}
	}
}
