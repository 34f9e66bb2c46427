using System;
using System.Collections.Generic; 
using System.Collections.ObjectModel;
using System.Drawing; 
using System.Drawing.Drawing2D; 
using System.Drawing.Imaging; 
using System.Linq; 
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using CalneDor.SharpStitch;

/// <summary>
/// This class represents a path finder that grows a maximum weight spanning tree from the most connected node
/// and then orders the nodes level by level, taking the strongest links first.
/// </summary> 
internal sealed class GreedyPathFinder : PathFinder {
	/// <summary>
	/// Orders the images along a maximum weight spanning tree, where an edge weighs its number of
	/// correspondences. The path starts at the most connected node and then follows the tree level
	/// by level.
	/// </summary>
	public override ReadOnlyCollection<PathNode> GetPath(ReadOnlyCollection<GraphNode> nodes, ReadOnlyDictionary<int, ReadOnlyDictionary<int, GraphEdge>> edges) {
		Checks.CheckCollection(nodes, "nodes"); Checks.CheckCollection(edges, "edges");
		int[,] weights = Mosaic.GetWeightAdjacencyMatrix(nodes.Count, edges);
		List<WeightedEdge> orderedEdges = new List<WeightedEdge>();
		foreach (KeyValuePair<int, ReadOnlyDictionary<int, GraphEdge>> kvp in edges) {
			int indexNodeFrom = kvp.Key;
			ReadOnlyDictionary<int, GraphEdge> graphEdges = kvp.Value;
			foreach (GraphEdge edge in graphEdges.Values) {
				int indexNodeTarget = edge.IndexNodeTarget;
				// The weight is the correspondence count, so links with more matches win.
				orderedEdges.Add(new WeightedEdge(indexNodeFrom, indexNodeTarget, edge.Correspondences.Count));
			} // end foreach
		} // end foreach

		if (DebugUtils.DebugLevel > DebugLevel.Timing) {
			DumpEdgeWeightList(nodes, orderedEdges, "allEdges"); 
		}

		// index for central node
		// find the sum of weight for each node
		int maxColumnSum = int.MinValue;
		int columnSum = 0;
		int indexCentralNode = 0;
		// Sums each row of the weight matrix. The strict > keeps the lowest index on ties, so with
		// no weights at all node 0 becomes central.
		for (int i = 0; i < nodes.Count; ++i) {
			columnSum = 0;
			for (int j = 0; j < nodes.Count; j++) {
				columnSum += weights[i, j]; 
			} // end for j

			if (columnSum > maxColumnSum) {
				maxColumnSum = columnSum;
				indexCentralNode = i;
			} // end if
		} // end for i

		// add the index for central node
		// nodes won't be repeated in this set
		HashSet<int> indexNodes = new HashSet<int>();
		List<WeightedEdge> bestEdges = new List<WeightedEdge>();
		indexNodes.Add(indexCentralNode);

		// loop through edges ordered by weight from highest to lowest
		orderedEdges.Sort();
		orderedEdges.Reverse();
		while (true) {
			WeightedEdge bestEdge = null; 
			foreach (WeightedEdge weightedEdge in orderedEdges) {
				bool containsSource = indexNodes.Contains(weightedEdge.Source);
				bool containsTarget = indexNodes.Contains(weightedEdge.Target);
				// Exactly one end lies in the tree. An edge with both ends inside would close a
				// cycle, and one with neither end inside is not reachable yet.
				if (containsSource != containsTarget) {
					bestEdge = weightedEdge;
					break;
				} // end if
			} // end foreach

			// No crossing edge is left, so nodes in other components never enter the tree or the
			// path.
			if (bestEdge == null) {
				break;
			} // end if

			indexNodes.Add(bestEdge.Source);
			indexNodes.Add(bestEdge.Target);
			bestEdges.Add(bestEdge);
			// Edges between two tree nodes stay in the list but are always skipped, so each pass
			// rescans them.
			orderedEdges.Remove(bestEdge);
		} // end while

		if (DebugUtils.DebugLevel > DebugLevel.Timing) {
			DumpEdgeWeightList(nodes, bestEdges, "bestEdges"); 
		}

		// only the links of the spanning tree, so that each node hangs on its strongest link
		int[,] treeWeights = new int[nodes.Count, nodes.Count];
		foreach (WeightedEdge edge in bestEdges) {
			// Filled both ways so a link can be walked from either end. A zero weight reads as no
			// link in the walk below.
			treeWeights[edge.Source, edge.Target] = treeWeights[edge.Target, edge.Source] = edge.Weight;
		} // end foreach

		// build the path level by level starting from the central node, strongest links first
		List<PathNode> path = new List<PathNode>();
		HashSet<int> indexVisited = new HashSet<int>();
		List<PathNode> subTree = new List<PathNode>(new PathNode[] { new PathNode(indexCentralNode) });

		while (true) {
			foreach (PathNode node in subTree) {
				path.Add(node);
				indexVisited.Add(node.IndexCurrent);
			} // end foreach

			List<WeightedEdge> localEdgeWeights = new List<WeightedEdge>();
			foreach (PathNode branchNode in subTree) {
				int indexCurrent = branchNode.IndexCurrent;
				for (int j = 0; j < nodes.Count; ++j) {
					int weight = treeWeights[indexCurrent, j];
					// Marking a node on discovery means it gets exactly one parent and appears in
					// the path once.
					if (weight != 0 && !indexVisited.Contains(j)) {
						localEdgeWeights.Add(new WeightedEdge(indexCurrent, j, weight));
						indexVisited.Add(j);
					} // end if
				} // end for j
			} // end foreach

			// Within one level, children are ordered by the weight of their link, strongest first.
			localEdgeWeights.Sort();
			localEdgeWeights.Reverse();

			subTree.Clear();
			foreach (WeightedEdge weightedEdge in localEdgeWeights) {
				// The parent comes first and the new node second.
				subTree.Add(new PathNode(weightedEdge.Source, weightedEdge.Target));
			} // end foreach

			// Stops when a level adds no node.
			if (subTree.Count == 0) {
				break;
			} // end if
		} // end while
		return path.AsReadOnly(); 
	} // end method GetPath

	/// <summary>
	/// Draws an arrow per edge between cell centres and saves it as "weightgraph-{type}.png". The
	/// name is appended to info.Path with no separator added.
	/// </summary>
	private static void DumpEdgeWeightList(ReadOnlyCollection<GraphNode> nodes, List<WeightedEdge> bestEdges, string type) { 
		SharpStitchDebugInfo info = (SharpStitchDebugInfo)DebugUtils.DebugInfo; 
		double scale = info.ImageScaling;
	
		string path = info.Path;

		GridLayout layout = new GridLayout(nodes, scale); 
	
		Bitmap image = new Bitmap(layout.TotalWidth, layout.TotalHeight, PixelFormat.Format32bppArgb);
		Graphics graphics = Graphics.FromImage(image);
		graphics.SmoothingMode = SmoothingMode.HighQuality;
		graphics.Clear(Color.Black);

		layout.Render(graphics); 

		int fX = 0;
		int fY = 0;
		int tX = 0;
		int tY = 0;
		Pen pen = new Pen(Color.Yellow, 4);
		pen.EndCap = LineCap.ArrowAnchor;
		
		foreach (WeightedEdge edge in bestEdges) { 
			layout.GetCellOrigin(edge.Source, out fX, out fY);
			layout.GetCellOrigin(edge.Target, out tX, out tY);
			// The shift halves the cell size, moving from the cell origin to its centre.
			fX += layout.MaxWidth >> 1;
			fY += layout.MaxHeight >> 1;
			tX += layout.MaxWidth >> 1;
			tY += layout.MaxHeight >> 1;
			graphics.DrawLine(pen, fX, fY, tX, tY); 
		} // end foreach

		image.Save(string.Format(path + @"weightgraph-{0}.png", type), ImageFormat.Png);

		pen.Dispose();
		graphics.Dispose(); 
		image.Dispose(); 
	} // end method DumpEdgeWeightList
} // end class GreedyPathFinder
