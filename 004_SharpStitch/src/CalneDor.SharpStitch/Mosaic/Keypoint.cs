/*
 * Holds one detected feature of a picture and round-trips it through a Keypoint XML element.
 * Position, index, strength and orientation go in attributes, and the descriptor goes in the
 * element text as space-separated floats. FromXml parses with the invariant culture and wraps
 * format errors in SharpStitchException. ToXml writes with the round-trip "r" format, so a
 * reloaded value equals the written one. Comparison sorts by descending strength.
 */
using System;
using System.Globalization;
using System.Xml;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// A feature point of a picture: where it is, how strong, its orientation and descriptor.
	/// Keypoints sort strongest first.
	/// </summary>
	public sealed class Keypoint : IComparable<Keypoint>, IComparable
	{
		public const string XmlNodeName = "Keypoint";

		/// <summary>
		/// Index of the picture this keypoint belongs to. It is fixed at construction and not
		/// written by ToXml, because the enclosing element carries it and FromXml receives it as a
		/// parameter.
		/// </summary>
		private readonly int indexNode;
		private int indexKeypoint;
		private Point location;
		private float strength;
		private float orientation;
		/// <summary>
		/// Starts as an empty array, and the setter refuses null, so readers can iterate it without
		/// a null check.
		/// </summary>
		private float[] descriptor = new float[0];

		public int IndexNode
		{
			get { return indexNode; }
		}

		public int IndexKeypoint
		{
			get { return indexKeypoint; }
			set { indexKeypoint = value; }
		}

		public Point Location
		{
			get { return location; }
			set { location = value; }
		}

		public float Strength
		{
			get { return strength; }
			set { strength = value; }
		}

		public float Orientation
		{
			get { return orientation; }
			set { orientation = value; }
		}

		public float[] Descriptor
		{
			get { return descriptor; }
			set
			{
				Checks.CheckNotNull(value, "value");
				descriptor = value;
			}
		}

		public Keypoint(int indexNode, int indexKeypoint, double x, double y)
		{
			Checks.CheckTrue(indexNode >= 0, "indexNode >= 0");
			this.indexNode = indexNode;
			this.indexKeypoint = indexKeypoint;
			// W = 1 makes the location a finite homogeneous point, ready for matrix and transform
			// multiplication.
			location = new Point(x, y, 1);
		}

		public int CompareTo(Keypoint keypoint)
		{
			// The comparison is reversed so that higher strength sorts first. With strengths 0.9
			// and 0.5, 0.5.CompareTo(0.9) gives -1 and places 0.9 ahead. A null argument returns
			// -1, so this instance sorts before null.
			return keypoint == null ? -1 : keypoint.strength.CompareTo(strength);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as Keypoint);
		}

		public static Keypoint FromXml(XmlNode nodeKeypoint, int indexNode)
		{
			Checks.CheckNotNull(nodeKeypoint, "nodeKeypoint");
			Checks.CheckEqual(nodeKeypoint.Name, XmlNodeName, "nodeKeypoint.Name", "\"Keypoint\"");
			try
			{
				// int.Parse raises OverflowException for an index outside the Int32 range, and
				// that exception is not among those caught below.
				Keypoint keypoint = new Keypoint(indexNode,
					int.Parse(Attribute(nodeKeypoint, "index"), CultureInfo.InvariantCulture),
					double.Parse(Attribute(nodeKeypoint, "x"), CultureInfo.InvariantCulture),
					double.Parse(Attribute(nodeKeypoint, "y"), CultureInfo.InvariantCulture));
				keypoint.Strength = float.Parse(Attribute(nodeKeypoint, "strength"), CultureInfo.InvariantCulture);
				keypoint.Orientation = float.Parse(Attribute(nodeKeypoint, "orientation"), CultureInfo.InvariantCulture);
				// RemoveEmptyEntries tolerates repeated spaces, and it gives an empty descriptor
				// when the element has no text.
				string[] values = nodeKeypoint.InnerText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				keypoint.Descriptor = Array.ConvertAll(values, value => float.Parse(value, CultureInfo.InvariantCulture));
				return keypoint;
			}
			catch (FormatException e)
			{
				throw new SharpStitchException(string.Format("<{0}> node holds an invalid value", XmlNodeName), e);
			}
		}

		private static string Attribute(XmlNode node, string name)
		{
			// A missing attribute raises SharpStitchException here, so a null value never reaches
			// Parse.
			XmlAttribute attribute = node.Attributes[name];
			if (attribute == null)
				throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", name, XmlNodeName));
			return attribute.Value;
		}

		public void ToXml(XmlTextWriter writer)
		{
			Checks.CheckNotNull(writer, "writer");
			writer.WriteStartElement(XmlNodeName);
			writer.WriteAttributeString("index", indexKeypoint.ToString(CultureInfo.InvariantCulture));
			// "r" writes text that parses back to the same double, so a save followed by a load
			// keeps positions exact.
			writer.WriteAttributeString("x", location.X.ToString("r", CultureInfo.InvariantCulture));
			writer.WriteAttributeString("y", location.Y.ToString("r", CultureInfo.InvariantCulture));
			writer.WriteAttributeString("strength", strength.ToString("r", CultureInfo.InvariantCulture));
			writer.WriteAttributeString("orientation", orientation.ToString("r", CultureInfo.InvariantCulture));
			// Values are joined with single spaces, matching the split in FromXml.
			writer.WriteString(string.Join(" ", Array.ConvertAll(descriptor, value => value.ToString("r", CultureInfo.InvariantCulture))));
			writer.WriteEndElement();
		}
	}
}
