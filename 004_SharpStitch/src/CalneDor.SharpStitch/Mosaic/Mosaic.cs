/*
 * Holds the state of a stitching job as read-only collections, each of which its setter replaces
 * whole. It writes and reads that state as one XML element with child sections for options, nodes,
 * keypoints, edges, path, transforms and calibration. Node indices key every per-picture
 * dictionary, so nodes must be set before keypoints are converted from picture coordinates. For
 * the same reason FromXml reads the nodes first, so that GetIndexNode can check each later index
 * against their count. Static helpers pack two node indices into one key and turn edges and path
 * into arrays indexed by node.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

using ComponentOwl.Core;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// What a stitching job has found so far: the pictures (nodes), their keypoints, the edges between
	/// matching pictures, the path that joins them, the transforms that place each picture in the mosaic
	/// and the calibration. Each step of <see cref="SharpStitchJob"/> fills one part, and a job file
	/// (<see cref="ToXml"/>, <see cref="FromXml"/>) keeps them, so that a job can go on from there.
	/// Keypoints are held in centred picture coordinates and transforms map a picture into the mosaic.
	/// </summary>
	public sealed class Mosaic
	{
		public const string XmlNodeName = "SharpStitch_PhotoMosaic";
		private const string XmlNodeNodes = "Nodes";
		private const string XmlNodeKeypoints = "Keypoints";
		private const string XmlNodeNodeKeypoints = "NodeKeypoints";
		private const string XmlNodeEdges = "Edges";
		private const string XmlNodeNodeEdges = "NodeEdges";
		private const string XmlNodePath = "Path";
		private const string XmlNodeTransforms = "Transforms";
		private const string XmlNodeNodeTransform = "NodeTransform";
		private const string XmlAttributeIndexNode = "indexNode";
		private const string XmlAttributeFocalLength = "focalLength";

		private readonly MosaicOptions options;
		/// <summary>
		/// Collections start empty rather than null, so a fresh mosaic can be written by ToXml
		/// without null checks.
		/// </summary>
		private ReadOnlyCollection<GraphNode> nodes = new ReadOnlyCollection<GraphNode>(new GraphNode[0]);
		private ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> keypoints = new ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>>();
		private ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
		private ReadOnlyCollection<PathNode> path = new ReadOnlyCollection<PathNode>(new PathNode[0]);
		private ReadOnlyDictionary<int, Transform> transforms = new ReadOnlyDictionary<int, Transform>();
		/// <summary>
		/// 1 is also the value FromXml uses when the Transforms element lacks a focalLength
		/// attribute.
		/// </summary>
		private double focalLength = 1;
		/// <summary>
		/// Stays null until calibration is set, and ToXml then omits the calibration element.
		/// </summary>
		private CalibrationParameters calibrationParameters;

		#region Properties

		public MosaicOptions Options
		{
			get { return options; }
		}

		public ReadOnlyCollection<GraphNode> Nodes
		{
			get { return nodes; }
		}

		public ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>> Keypoints
		{
			get { return keypoints; }
		}

		public ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> Edges
		{
			get { return edges; }
		}

		public ReadOnlyCollection<PathNode> Path
		{
			get { return path; }
		}

		public ReadOnlyDictionary<int, Transform> Transforms
		{
			get { return transforms; }
		}

		public double FocalLength
		{
			get { return focalLength; }
		}

		/// <summary>
		/// Gets the calibration (the gains of the pictures), or <c>null</c> when the mosaic is not calibrated.
		/// </summary>
		public CalibrationParameters CalibrationParameters
		{
			get { return calibrationParameters; }
		}

		#endregion

		public Mosaic(MosaicOptions options)
		{
			Checks.CheckNotNull(options, "options");
			this.options = options;
		}

		#region Setters

		public void SetNodes(ReadOnlyCollection<GraphNode> nodes)
		{
			Checks.CheckNotNull(nodes, "nodes");
			this.nodes = nodes;
		}

		/// <param name="fromPictureCoordinates">Whether the locations are pixel coordinates of the pictures,
		/// to be centred with each node's image-canvas transform.</param>
		public void SetKeypoints(IDictionary<int, ReadOnlyCollection<Keypoint>> keypoints, bool fromPictureCoordinates)
		{
			Checks.CheckNotNull(keypoints, "keypoints");
			if (fromPictureCoordinates)
				foreach (KeyValuePair<int, ReadOnlyCollection<Keypoint>> pair in keypoints)
				{
					// The dictionary key indexes the node list, so nodes must already be set and
					// every key must be a valid node index, or the indexer throws.
					Transform transform = nodes[pair.Key].TransformImageCanvas;
					foreach (Keypoint keypoint in pair.Value)
						keypoint.Location = transform.TransformPoint(keypoint.Location);
				}
			// Copies the outer dictionary, so later changes to the caller's dictionary do not
			// reach the mosaic. The keypoint lists themselves are shared.
			this.keypoints = new ReadOnlyDictionary<int, ReadOnlyCollection<Keypoint>>(new Dictionary<int, ReadOnlyCollection<Keypoint>>(keypoints));
		}

		public void SetEdges(IDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges)
		{
			Checks.CheckNotNull(edges, "edges");
			// Copies only the outer dictionary. The inner per-node dictionaries are shared with
			// the caller.
			this.edges = new ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>>(new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>(edges));
		}

		public void SetPath(ReadOnlyCollection<PathNode> path)
		{
			Checks.CheckNotNull(path, "path");
			this.path = path;
		}

		/// <param name="invert">Whether the transforms map the mosaic into each picture, as the estimators give
		/// them, and are to be stored inverted.</param>
		public void SetTransforms(IDictionary<int, Transform> transforms, double focalLength, bool invert)
		{
			Checks.CheckNotNull(transforms, "transforms");
			Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
			Dictionary<int, Transform> stored = new Dictionary<int, Transform>();
			foreach (KeyValuePair<int, Transform> pair in transforms)
				stored.Add(pair.Key, invert ? pair.Value.GetInverse() : pair.Value);
			this.transforms = new ReadOnlyDictionary<int, Transform>(stored);
			this.focalLength = focalLength;
		}

		public void SetCalibrationParameters(CalibrationParameters calibrationParameters)
		{
			Checks.CheckNotNull(calibrationParameters, "calibrationParameters");
			this.calibrationParameters = calibrationParameters;
		}

		#endregion

		#region Index helpers

		/// <summary>
		/// Combines the indices of two nodes into one key; the order matters.
		/// </summary>
		public static uint CombineIndices(ushort indexA, ushort indexB)
		{
			// Node A fills the high 16 bits and node B the low 16 bits. Indices 3 and 5 give
			// 0x00030005 = 196613, while 5 and 3 give 0x00050003 = 327683, so each key is an
			// ordered pair.
			return ((uint)indexA << 16) | indexB;
		}

		public static void SplitIndices(uint indices, out ushort indexA, out ushort indexB)
		{
			// Reverses CombineIndices: 196613 splits into 3 and 5.
			indexA = (ushort)(indices >> 16);
			indexB = (ushort)(indices & 0xFFFF);
		}

		/// <summary>
		/// Gets the symmetric matrix of the numbers of correspondences between each two nodes.
		/// </summary>
		public static int[,] GetWeightAdjacencyMatrix(int nodeCount, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges)
		{
			Checks.CheckTrue(nodeCount >= 0, "nodeCount");
			Checks.CheckNotNull(edges, "edges");
			int[,] weights = new int[nodeCount, nodeCount];
			foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> pair in edges)
				foreach (KeyValuePair<int, GraphEdge> edge in pair.Value)
				{
					int count = edge.Value.Correspondences.Count;
					// Max keeps the larger count when both directions of an edge exist. An edge
					// 0→1 with 40 correspondences and an edge 1→0 with 35 give 40 in both cells.
					// Every key must be below nodeCount, or the array index throws.
					weights[pair.Key, edge.Key] = System.Math.Max(weights[pair.Key, edge.Key], count);
					weights[edge.Key, pair.Key] = System.Math.Max(weights[edge.Key, pair.Key], count);
				}
			return weights;
		}

		/// <summary>
		/// Reads the path backwards: for each position of the path its node and the node it joins, and for each
		/// node its position in the path (-1 for nodes the path leaves out).
		/// </summary>
		public static void GetInversePath(int nodeCount, ReadOnlyCollection<PathNode> path, out int[] indexNodes,
			out int[] indexConnections, out int[] indexConnectedNodes)
		{
			Checks.CheckNotNull(path, "path");
			indexNodes = new int[path.Count];
			indexConnectedNodes = new int[path.Count];
			// Sized by node count rather than path length, because it is indexed by node.
			indexConnections = new int[nodeCount];
			for (int i = 0; i < nodeCount; i++)
				indexConnections[i] = -1;
			for (int i = 0; i < path.Count; i++)
			{
				indexNodes[i] = path[i].IndexCurrent;
				indexConnectedNodes[i] = path[i].IndexPrevious;
				// If a node appears twice in the path, it keeps its last position.
				indexConnections[path[i].IndexCurrent] = i;
			}
		}

		#endregion

		#region XML

		/// <exception cref="SharpStitchException">The node is not a valid mosaic.</exception>
		public static Mosaic FromXml(XmlNode nodeMosaic)
		{
			Checks.CheckNotNull(nodeMosaic, "nodeMosaic");
			// The name comparison is exact and case-sensitive.
			if (nodeMosaic.Name != XmlNodeName)
				throw new SharpStitchException(string.Format("The node <{0}> is not a <{1}> node", nodeMosaic.Name, XmlNodeName));
			try
			{
				// The options element is required. The transforms and calibration elements may be
				// absent.
				XmlNode nodeOptions = nodeMosaic.SelectSingleNode(MosaicOptions.XmlNodeName);
				if (nodeOptions == null)
					throw new SharpStitchException(string.Format("<{1}> node must have <{0}> child node", MosaicOptions.XmlNodeName, XmlNodeName));
				Mosaic mosaic = new Mosaic(MosaicOptions.FromXml(nodeOptions));

				List<GraphNode> nodes = new List<GraphNode>();
				foreach (XmlNode node in nodeMosaic.SelectNodes(XmlNodeNodes + "/" + GraphNode.XmlNodeName))
					nodes.Add(GraphNode.FromXml(node));
				// Nodes are set first, so their count bounds every indexNode read afterwards.
				mosaic.SetNodes(nodes.AsReadOnly());

				Dictionary<int, ReadOnlyCollection<Keypoint>> keypoints = new Dictionary<int, ReadOnlyCollection<Keypoint>>();
				foreach (XmlNode node in nodeMosaic.SelectNodes(XmlNodeKeypoints + "/" + XmlNodeNodeKeypoints))
				{
					int indexNode = GetIndexNode(node, nodes.Count);
					List<Keypoint> list = new List<Keypoint>();
					foreach (XmlNode nodeKeypoint in node.SelectNodes(Keypoint.XmlNodeName))
						list.Add(Keypoint.FromXml(nodeKeypoint, indexNode));
					// Add throws ArgumentException on a repeated indexNode, and the catch below
					// turns that into SharpStitchException.
					keypoints.Add(indexNode, list.AsReadOnly());
				}
				// false, because locations stored in the file are already centred and must not be
				// converted again.
				mosaic.SetKeypoints(keypoints, false);

				Dictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges = new Dictionary<int, ReadOnlyDictionary<int, GraphEdge>>();
				foreach (XmlNode node in nodeMosaic.SelectNodes(XmlNodeEdges + "/" + XmlNodeNodeEdges))
				{
					int indexNode = GetIndexNode(node, nodes.Count);
					Dictionary<int, GraphEdge> nodeEdges = new Dictionary<int, GraphEdge>();
					foreach (XmlNode nodeEdge in node.SelectNodes(GraphEdge.XmlNodeName))
					{
						GraphEdge edge = GraphEdge.FromXml(nodeEdge, indexNode);
						// Edges are keyed by their target node, so two edges to the same target
						// raise ArgumentException.
						nodeEdges.Add(edge.IndexNodeTarget, edge);
					}
					edges.Add(indexNode, new ReadOnlyDictionary<int, GraphEdge>(nodeEdges));
				}
				mosaic.SetEdges(edges);

				List<PathNode> path = new List<PathNode>();
				foreach (XmlNode node in nodeMosaic.SelectNodes(XmlNodePath + "/" + PathNode.XmlNodeName))
					path.Add(PathNode.FromXml(node));
				mosaic.SetPath(path.AsReadOnly());

				XmlNode nodeTransforms = nodeMosaic.SelectSingleNode(XmlNodeTransforms);
				if (nodeTransforms != null)
				{
					Dictionary<int, Transform> transforms = new Dictionary<int, Transform>();
					foreach (XmlNode node in nodeTransforms.SelectNodes(XmlNodeNodeTransform))
					{
						XmlNode nodeTransform = node.SelectSingleNode(Transform.XmlNodeName);
						if (nodeTransform == null)
							throw new SharpStitchException(string.Format("<{1}> node must have <{0}> child node", Transform.XmlNodeName, XmlNodeNodeTransform));
						transforms.Add(GetIndexNode(node, nodes.Count), Transform.FromXml(nodeTransform));
					}
					XmlAttribute attributeFocalLength = nodeTransforms.Attributes[XmlAttributeFocalLength];
					// A missing attribute falls back to 1, while a malformed one raises
					// FormatException, which the catch below wraps.
					double focalLength = attributeFocalLength != null
						? double.Parse(attributeFocalLength.Value, CultureInfo.InvariantCulture) : 1d;
					// false, because the file already holds transforms in picture-to-mosaic form.
					mosaic.SetTransforms(transforms, focalLength, false);
				}

				XmlNode nodeCalibration = nodeMosaic.SelectSingleNode(CalibrationParameters.XmlNodeName);
				if (nodeCalibration != null)
					mosaic.SetCalibrationParameters(CalibrationParameters.FromXml(nodeCalibration));
				return mosaic;
			}
			catch (FormatException e)
			{
				// Wraps parse errors from any section in SharpStitchException and keeps the
				// original exception as inner.
				throw new SharpStitchException(string.Format("The <{0}> node holds an invalid value: {1}", XmlNodeName, e.Message), e);
			}
			catch (ArgumentException e)
			{
				// Covers ArgumentException raised while loading, such as repeated dictionary keys,
				// and reports it the same way as a parse error.
				throw new SharpStitchException(string.Format("The <{0}> node holds an invalid value: {1}", XmlNodeName, e.Message), e);
			}
		}

		private static int GetIndexNode(XmlNode node, int nodeCount)
		{
			XmlAttribute attribute = node.Attributes[XmlAttributeIndexNode];
			int indexNode;
			// One test rejects an index that is missing, not an integer, negative or too large.
			// With 4 nodes, values 0 to 3 pass and 4 fails.
			if (attribute == null || !int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexNode) ||
				indexNode < 0 || indexNode >= nodeCount)
				throw new SharpStitchException(string.Format("<{1}> node must have a valid {0} attribute", XmlAttributeIndexNode, node.Name));
			return indexNode;
		}

		public void ToXml(XmlTextWriter writer)
		{
			Checks.CheckNotNull(writer, "writer");
			writer.WriteStartElement(XmlNodeName);
			// Sections are found by name when reading, so FromXml does not depend on their order
			// in the file.
			options.ToXml(writer);

			writer.WriteStartElement(XmlNodeNodes);
			foreach (GraphNode node in nodes)
				node.ToXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement(XmlNodeKeypoints);
			foreach (KeyValuePair<int, ReadOnlyCollection<Keypoint>> pair in keypoints)
			{
				writer.WriteStartElement(XmlNodeNodeKeypoints);
				writer.WriteAttributeString(XmlAttributeIndexNode, pair.Key.ToString(CultureInfo.InvariantCulture));
				foreach (Keypoint keypoint in pair.Value)
					keypoint.ToXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement(XmlNodeEdges);
			foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> pair in edges)
			{
				writer.WriteStartElement(XmlNodeNodeEdges);
				writer.WriteAttributeString(XmlAttributeIndexNode, pair.Key.ToString(CultureInfo.InvariantCulture));
				// Only edge values are written, since on reading each edge's target key comes from
				// the edge element itself.
				foreach (GraphEdge edge in pair.Value.Values)
					edge.ToXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteStartElement(XmlNodePath);
			foreach (PathNode pathNode in path)
				pathNode.ToXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement(XmlNodeTransforms);
			// The Transforms element and its focalLength attribute are written even when no
			// transforms are set. A reloaded mosaic therefore calls SetTransforms with an empty
			// dictionary and gets back the saved focal length.
			writer.WriteAttributeString(XmlAttributeFocalLength, focalLength.ToString("r", CultureInfo.InvariantCulture));
			foreach (KeyValuePair<int, Transform> pair in transforms)
			{
				writer.WriteStartElement(XmlNodeNodeTransform);
				writer.WriteAttributeString(XmlAttributeIndexNode, pair.Key.ToString(CultureInfo.InvariantCulture));
				pair.Value.ToXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			// Calibration is written only when set, which matches FromXml leaving it null when the
			// element is missing.
			if (calibrationParameters != null)
				calibrationParameters.ToXml(writer);
			writer.WriteEndElement();
		}

		#endregion
	}
}
