/*
 * Holds calibration gains keyed by non-negative integer index and converts them to and from an XML
 * element. FromXml reads every Gains/Gain child into a dictionary and passes it through the Gains
 * setter, so it is subject to the same index check as direct assignment. ToXml writes the same
 * layout back, so its output can be read again by FromXml. Clone gives the new instance the same
 * dictionary reference rather than a copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using JetBrains.Annotations;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// Container for calibration parameters.
	/// </summary>
	public sealed class CalibrationParameters : ICloneable
	{
		/// <summary>
		/// XML node name.
		/// </summary>
		public const string XmlNodeName = @"CalibrationParameters";

		/// <summary>
		/// Gains container.
		/// </summary>
		public ReadOnlyDictionary<int, double> Gains
		{
			get
			{
				return m_gains;
			}
			set
			{
				// Rejects the whole dictionary if any key is negative, leaving the previous value
				// in place.
				Checks.CheckNotNull(value, @"value");
				foreach (var key in value.Keys)
				{
					Checks.CheckTrue(key >= 0, @"Invalid gain lower bound index.");
				}

				m_gains = value;
			}
		}
		/// <summary>
		/// Starts empty, so Count and enumeration work before any assignment.
		/// </summary>
		private ReadOnlyDictionary<int, double> m_gains = new ReadOnlyDictionary<int, double>(new Dictionary<int, double>());

		#region Initializations

		#region ICloneable Members

		/// <summary>
		/// Clones the current instance of the <see cref="CalibrationParameters"/> class.
		/// </summary>
		/// <returns>The cloned object.</returns>
		public object Clone()
		{
			var instance = new CalibrationParameters();

			// Both instances now refer to the same dictionary object.
			instance.Gains = Gains;

			return instance;
		}

		#endregion

		#endregion

		#region XML

		private const string XmlNode_Gains = @"Gains";
		private const string XmlNode_Gain = @"Gain";
		private const string XmlNode_Gain_Attribute_Index = @"index";
		private const string XmlNode_Gain_Attribute_Gain = @"gain";

		/// <summary>
		/// Converts from XML form.
		/// </summary>
		/// <param name="nodeCalibrationParameters">XML node with calibration parameters.</param>
		/// <returns>Calibration parameters.</returns>
		public static CalibrationParameters FromXml([NotNull] XmlNode nodeCalibrationParameters)
		{
			Checks.CheckNotNull(nodeCalibrationParameters, @"nodeCalibrationParameters");
			Checks.CheckEqual(nodeCalibrationParameters.Name, XmlNodeName, @"XML data are not valid calibration parameters node.", @"nodeCalibrationParameters.Name");

			var instance = new CalibrationParameters();

			// Matches only Gain elements under a Gains child of this node; elements nested any
			// deeper are not picked up.
			var nodes = nodeCalibrationParameters.SelectNodes(string.Format(@"./{0}/{1}", XmlNode_Gains, XmlNode_Gain));
			// With no matches the instance keeps its empty default, so a node without Gains is
			// valid.
			if ((nodes != null) && (nodes.Count > 0))
			{
				Dictionary<int, double> dict = new Dictionary<int, double>();
				foreach (XmlNode node in nodes)
				{
					var attribIndex = node.Attributes[XmlNode_Gain_Attribute_Index];
					var attribGain = node.Attributes[XmlNode_Gain_Attribute_Gain];

					if (attribIndex == null)
					{
						throw new SharpStitchException(string.Format("Attribute '{0}' is mandatory.", XmlNode_Gain_Attribute_Index, XmlNodeName));
					}

					if (attribGain == null)
					{
						throw new SharpStitchException(string.Format("Attribute '{0}' is mandatory.", XmlNode_Gain_Attribute_Gain, XmlNodeName));
					}

					int index;
					// Invariant culture makes parsing independent of the machine's locale.
					if (!int.TryParse(attribIndex.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
					{
						throw new SharpStitchException(string.Format("'{0}' is not a valid integer number.", attribIndex.Value));
					}

					double gain;
					// NumberStyles.Float accepts the exponent notation that ToXml writes, for
					// example "1.500000E+000".
					if (!double.TryParse(attribGain.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out gain))
					{
						throw new SharpStitchException(string.Format("'{0}' is not a valid floating point number.", attribGain.Value));
					}

					// A duplicate index makes Dictionary.Add throw an ArgumentException.
					dict.Add(index, gain);
				}

				// A negative index is rejected here by the setter, not during parsing.
				instance.Gains = new ReadOnlyDictionary<int, double>(dict);
			}

			return instance;
		}

		/// <summary>
		/// Writes calibration settings to XML.
		/// </summary>
		/// <param name="writer">XmlTextWriter instance.</param>
		public void ToXml([NotNull] XmlTextWriter writer)
		{
			Checks.CheckNotNull(writer, @"writer");

			writer.WriteStartElement(XmlNodeName);
			{
				// An empty map writes no Gains element, which FromXml reads back as an empty map.
				if (Gains.Count != 0)
				{
					writer.WriteStartElement(XmlNode_Gains);
					foreach (var kvp in Gains)
					{
						var index = kvp.Key;
						var gain = kvp.Value;
						writer.WriteStartElement(XmlNode_Gain);
						writer.WriteAttributeString(XmlNode_Gain_Attribute_Index, index.ToString(CultureInfo.InvariantCulture));
						// The "E" format writes six decimal digits of mantissa, so 0.25 becomes
						// "2.500000E-001".
						writer.WriteAttributeString(XmlNode_Gain_Attribute_Gain, gain.ToString(@"E", CultureInfo.InvariantCulture));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
		}

		#endregion
	}
}
