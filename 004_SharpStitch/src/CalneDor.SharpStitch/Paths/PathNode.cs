/*
 * Represents one node of a path as two non-negative indices, the previous one and the current one;
 * a first node is encoded by both being equal. FromXml and ToXml convert a node to and from a
 * PathNode element. ToXml writes indexPrevious only for non-first nodes, so a written node reads
 * back with the same IsFirstNode value. Render and UpdateMask are plain mutable flags that are not
 * part of the XML form.
 */
using System.Globalization;
using System.Xml;
using ComponentOwl.Core;

namespace CalneDor.SharpStitch
{
	public sealed class PathNode
	{
		public PathNode(int indexCurrent)
		{
			Checks.CheckTrue(indexCurrent >= 0, "indexCurrent");

			// Storing the single index in both fields is what marks this node as first;
			// IsFirstNode tests exactly that equality.
			this.indexPrevious = indexCurrent;
			this.indexCurrent = indexCurrent;
		}

		public PathNode(int indexPrevious, int indexCurrent)
		{
			Checks.CheckTrue(indexPrevious >= 0, "indexPrevious");
			Checks.CheckTrue(indexCurrent >= 0, "indexCurrent");

			// Equal indices are refused so a node built with a predecessor can never look like a
			// first node. XML whose indexPrevious equals its indexCurrent therefore throws from
			// this check.
			Checks.CheckNotEqual(indexPrevious, indexCurrent, "indexPrevious", "indexCurrent");

			this.indexPrevious = indexPrevious;
			this.indexCurrent = indexCurrent;
		}

		public int IndexPrevious
		{
			get
			{
				return this.indexPrevious;
			}
		}

		public int IndexCurrent
		{
			get
			{
				return this.indexCurrent;
			}
		}

		public bool IsFirstNode
		{
			get
			{
				return this.indexPrevious == this.indexCurrent;
			}
		}

		public bool Render
		{
			get
			{
				return this.render;
			}

			set
			{
				this.render = value;
			}
		}

		public bool UpdateMask
		{
			get
			{
				return this.updateMask;
			}

			set
			{
				this.updateMask = value;
			}
		}

		public const string XmlNodeName = "PathNode";
		private const string XmlAttributeNameIndexPrevious = "indexPrevious";
		private const string XmlAttributeNameIndexCurrent = "indexCurrent";

		public static PathNode FromXml(XmlNode nodePathNode)
		{
			Checks.CheckNotNull(nodePathNode, "nodePathNode");
			Checks.CheckEqual(nodePathNode.Name, PathNode.XmlNodeName, "nodePathNode.Name", "PathNode.XmlNodeName");

			XmlAttribute attributePrevious = nodePathNode.Attributes[PathNode.XmlAttributeNameIndexPrevious];
			XmlAttribute attributeCurrent = nodePathNode.Attributes[PathNode.XmlAttributeNameIndexCurrent];

			// indexCurrent is required, while a missing indexPrevious is legal and selects the
			// first-node constructor.
			if (attributeCurrent == null)
			{
				throw new SharpStitchException(string.Format("XML node '{0}' has no '{1}' attribute.", PathNode.XmlAttributeNameIndexCurrent, PathNode.XmlNodeName));
			}

			int indexPrevious = 0;
			int indexCurrent = 0;
			bool indexPreviousIsMissing = false;

			if (attributePrevious != null)
			{
				// Parsing uses the invariant culture to match ToXml. A negative value such as "-1"
				// parses here but is then rejected by the constructor checks.
				if (!int.TryParse(attributePrevious.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexPrevious))
				{
					throw new SharpStitchException(string.Format("XML value ({0}) must be an integer.", attributePrevious.Value));
				}

				indexPreviousIsMissing = false;
			}
			else
			{
				indexPreviousIsMissing = true;
			}

			if (!int.TryParse(attributeCurrent.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexCurrent))
			{
				throw new SharpStitchException(string.Format("XML value ({0}) must be an integer.", attributeCurrent.Value));
			}

			if (indexPreviousIsMissing)
			{
				return new PathNode(indexCurrent);
			}

			return new PathNode(indexPrevious, indexCurrent);
		}

		public void ToXml(XmlTextWriter writer)
		{
			Checks.CheckNotNull(writer, "writer");

			writer.WriteStartElement(PathNode.XmlNodeName);

			// For a first node only indexCurrent is written. For example, new PathNode(3) yields
			// <PathNode indexCurrent="3"/>, which FromXml maps back to a first node.
			if (!this.IsFirstNode)
			{
				writer.WriteAttributeString(PathNode.XmlAttributeNameIndexPrevious, this.IndexPrevious.ToString(CultureInfo.InvariantCulture));
			}

			writer.WriteAttributeString(PathNode.XmlAttributeNameIndexCurrent, this.IndexCurrent.ToString(CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		private readonly int indexPrevious;
		private readonly int indexCurrent;
		/// <summary>
		/// These flags are not serialized, so a node read by FromXml always starts with render true
		/// and updateMask false.
		/// </summary>
		private bool render = true;
		private bool updateMask = false;
	}
}
