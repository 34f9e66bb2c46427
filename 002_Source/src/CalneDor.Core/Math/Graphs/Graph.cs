/*
 * Holds a flow network in flat arrays: each node's outgoing edges form a singly linked list
 * through EdgeFirst and EdgeNext, and every edge has a partner at EdgeReverse running the other
 * way. AddSymmetricEdge builds those lists, and the max-flow code then changes ResidualCapacity in
 * place and uses each node's Label, State and EdgeParent as search state. Fill spreads labels to
 * unlabeled nodes afterwards, and Draw renders all of this state with System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using ComponentOwl.Core;

namespace CalneDor.Core.Math.Graphs
{
	public sealed class Graph
	{
		#region Properties

		/// <summary>
		/// Pixel base for every size in Draw: at 32 a node disc is 8 pixels across and the font is
		/// 4 pixels high.
		/// </summary>
		public const int DefaultScaleFactor = 32;

		private readonly GraphNode[] nodes;
		public GraphNode[] Nodes
		{
			get { return nodes; }
		}

		private GraphEdge[] edges;
		public GraphEdge[] Edges
		{
			get { return edges; }
		}

		private int edgeCount;
		public int EdgeCount
		{
			get { return edgeCount; }
		}

		/// <summary>
		/// Per node, the index of the last edge appended to its list, or -1 while the list is
		/// empty, so appends take constant time. Only the first constructor creates it, so only a
		/// graph built with a maximum edge count can take AddSymmetricEdge calls.
		/// </summary>
		private int[] lastEdgeIndices;

		private int scaleFactor = DefaultScaleFactor;

		#endregion

		#region Constructors

		/// <summary>
		/// The edge array never grows, so maximumEdgeCount must allow two entries per
		/// AddSymmetricEdge call.
		/// </summary>
		public Graph(GraphNode[] nodes, int maximumEdgeCount)
		{
			this.nodes = nodes;
			edges = new GraphEdge[maximumEdgeCount];
			edgeCount = 0;

			lastEdgeIndices = new int[nodes.Length];
			for (int index = 0; index < nodes.Length; index++)
			{
				lastEdgeIndices[index] = -1;
			}
		}

		public Graph(GraphNode[] nodes, GraphEdge[] edges)
		{
			this.nodes = nodes;
			this.edges = edges;
			edgeCount = edges.Length;
			lastEdgeIndices = null;
		}

		#endregion

		/// <summary>
		/// Appends a pair at consecutive indices with the same capacity: source to target at
		/// edgeCount and target to source at edgeCount + 1, each naming the other in its last
		/// constructor argument. On a first call, entry 0 points at the target with partner 1 and
		/// entry 1 points back at the source with partner 0. Each edge goes to the tail of its own
		/// source node's list.
		/// </summary>
		public void AddSymmetricEdge(int indexNodeSource, int indexNodeTarget, int capacity)
		{
			edges[edgeCount] = new GraphEdge(capacity, indexNodeTarget, -1, edgeCount + 1);
			int lastEdgeIndex = lastEdgeIndices[indexNodeSource];
			if (lastEdgeIndex == -1)
			{
				nodes[indexNodeSource].EdgeFirst = edgeCount;
			}
			else
			{
				edges[lastEdgeIndex].EdgeNext = edgeCount;
			}
			lastEdgeIndices[indexNodeSource] = edgeCount;
			edgeCount++;

			edges[edgeCount] = new GraphEdge(capacity, indexNodeSource, -1, edgeCount - 1);
			lastEdgeIndex = lastEdgeIndices[indexNodeTarget];
			if (lastEdgeIndex == -1)
			{
				nodes[indexNodeTarget].EdgeFirst = edgeCount;
			}
			else
			{
				edges[lastEdgeIndex].EdgeNext = edgeCount;
			}
			lastEdgeIndices[indexNodeTarget] = edgeCount;
			edgeCount++;
		}

		/// <summary>
		/// Gives each unlabeled node the label of the first labeled node whose spread reaches it,
		/// and nodes reachable from none keep 0. The first two phases follow only edges with
		/// residual left, so after a max-flow run a node goes to the side that can still send it
		/// flow. The last two phases hand the remaining nodes to their nearest labeled neighbours
		/// over any edge.
		/// </summary>
		public void Fill()
		{
			var queue = new Queue<int>(nodes.Length);
			// Seeds in index order, so a node next to two labeled nodes takes the lower-indexed
			// one's label; nodes labeled earlier in this scan are expanded by it too, which only
			// repeats work.
			for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
			{
				GraphNode node = nodes[indexNode];
				if (node.Label != 0)
				{
					int indexEdge = node.EdgeFirst;
					while (indexEdge != -1)
					{
						GraphEdge edge = edges[indexEdge];
						int indexNodeTarget = edge.NodeTarget;
						if (edge.ResidualCapacity > 0 &&
						    nodes[indexNodeTarget].Label == 0)
						{
							nodes[indexNodeTarget].Label = node.Label;
							queue.Enqueue(indexNodeTarget);
						}

						indexEdge = edge.EdgeNext;
					}
				}
			}

			// The label doubles as the visited mark, so no node is enqueued twice.
			while (queue.Count != 0)
			{
				int indexNode = queue.Dequeue();
				GraphNode node = nodes[indexNode];
				int indexEdge = node.EdgeFirst;
				while (indexEdge != -1)
				{
					GraphEdge edge = edges[indexEdge];
					int indexNodeTarget = edge.NodeTarget;
					if (edge.ResidualCapacity > 0 &&
					    nodes[indexNodeTarget].Label == 0)
					{
						nodes[indexNodeTarget].Label = node.Label;
						queue.Enqueue(indexNodeTarget);
					}

					indexEdge = edge.EdgeNext;
				}
			}

			for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
			{
				GraphNode node = nodes[indexNode];
				if (node.Label != 0)
				{
					int indexEdge = node.EdgeFirst;
					while (indexEdge != -1)
					{
						GraphEdge edge = edges[indexEdge];
						int indexNodeTarget = edge.NodeTarget;
						if (nodes[indexNodeTarget].Label == 0)
						{
							nodes[indexNodeTarget].Label = node.Label;
							queue.Enqueue(indexNodeTarget);
						}

						indexEdge = edge.EdgeNext;
					}
				}
			}

			while (queue.Count != 0)
			{
				int indexNode = queue.Dequeue();
				GraphNode node = nodes[indexNode];
				int indexEdge = node.EdgeFirst;
				while (indexEdge != -1)
				{
					GraphEdge edge = edges[indexEdge];
					int indexNodeTarget = edge.NodeTarget;
					if (nodes[indexNodeTarget].Label == 0)
					{
						nodes[indexNodeTarget].Label = node.Label;
						queue.Enqueue(indexNodeTarget);
					}

					indexEdge = edge.EdgeNext;
				}
			}
		}

		public int ScaleFactor
		{
			get { return scaleFactor; }
			set
			{
				Checks.CheckTrue(value > 0, "value > 0");
				scaleFactor = value;
			}
		}

		public void Draw(Graphics graphics, int[] nodesX, int[] nodesY, bool drawNodeIndices, bool drawCapacities)
		{
			Draw(graphics, nodesX, nodesY, new int[0], drawNodeIndices, drawCapacities);
		}

		/// <summary>
		/// nodesX and nodesY give each node's pixel centre by index; path lists edge indices and
		/// may be null. Edges are drawn first, then nodes, then path arrows on top.
		/// </summary>
		public void Draw(Graphics graphics, int[] nodesX, int[] nodesY, IList<int> path, bool drawNodeIndices, bool drawCapacities)
		{
			graphics.Clear(Color.White);

			int node1X, node1Y, node2X, node2Y;

			var font = new Font("Segoe UI", ScaleFactor / 8f, FontStyle.Regular, GraphicsUnit.Pixel);
			// Each pair is visited once per direction: the line is drawn twice, but each direction
			// writes its own residual.
			for (int indexEdge = 0; indexEdge < edgeCount; indexEdge++)
			{
				GraphEdge edge1 = edges[indexEdge];
				GraphEdge edge2 = edges[edge1.EdgeReverse];
				int indexNodeSource = edge2.NodeTarget;
				int indexNodeTarget = edge1.NodeTarget;
				node1X = nodesX[indexNodeSource];
				node1Y = nodesY[indexNodeSource];
				node2X = nodesX[indexNodeTarget];
				node2Y = nodesY[indexNodeTarget];

				// Both directions saturated: no line; one saturated: light gray; both open: gray.
				if (edge1.ResidualCapacity > 0 || edge2.ResidualCapacity > 0)
				{
					if (edge1.ResidualCapacity == 0 || edge2.ResidualCapacity == 0)
					{
						graphics.DrawLine(Pens.LightGray, node1X, node1Y, node2X, node2Y);
					}
					else
					{
						graphics.DrawLine(Pens.Gray, node1X, node1Y, node2X, node2Y);
					}
				}

				// Offsets the label from the midpoint by direction so a pair's two labels don't
				// overlap. Between (0,0) and (64,0), the left-to-right edge writes above the line
				// and its partner writes below it; on mostly vertical pairs the downward edge
				// writes to the left and the upward one to the right.
				if (drawCapacities)
				{
					int x = (node1X + node2X) >> 1;
					int y = (node1Y + node2Y) >> 1;
					string text = edge1.ResidualCapacity.ToString(CultureInfo.InvariantCulture);

					SizeF textSize = graphics.MeasureString(text, font);
					if (System.Math.Abs(node1X - node2X) > System.Math.Abs(node1Y - node2Y))
					{
						y = (int) (node1X < node2X
							? y - textSize.Height
							: y);
						x = (int) (x - textSize.Width / 2);
					}
					else
					{
						x = (int) (node1Y < node2Y
							? x - textSize.Width
							: x);
						y = (int) (y - textSize.Height / 2);
					}

					graphics.DrawString(text, font, Brushes.Gray, x, y);
				}
			}

			var sourcePen = new Pen(Brushes.LightCoral, ScaleFactor / 20f);
			sourcePen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(ScaleFactor / 16f, ScaleFactor / 16f);
			var sinkPen = new Pen(Brushes.DodgerBlue, ScaleFactor / 20f);
			sinkPen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(ScaleFactor / 16f, ScaleFactor / 16f);
			var grayPen = new Pen(Brushes.Gray, ScaleFactor / 20f);
			grayPen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(ScaleFactor / 16f, ScaleFactor / 16f);
			var blackPen = new Pen(Color.Black, ScaleFactor / 20f);

			for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
			{
				GraphNode node = nodes[indexNode];
				int nodeX = nodesX[indexNode];
				int nodeY = nodesY[indexNode];

				Brush nodeBrush;
				Pen nodePen;
				switch (node.Label)
				{
					case 1:
						nodeBrush = Brushes.LightCoral;
						nodePen = sourcePen;
						break;
					case 2:
						nodeBrush = Brushes.DodgerBlue;
						nodePen = sinkPen;
						break;
					default:
						nodeBrush = Brushes.Gray;
						nodePen = grayPen;
						break;
				}

				// Arrow from the parent, showing the search tree the max-flow code recorded.
				if (node.EdgeParent != -1)
				{
					DrawEdge(graphics, nodesX, nodesY, grayPen, edges[node.EdgeParent]);
				}

				graphics.FillEllipse(nodeBrush,
					nodeX - (ScaleFactor >> 3), nodeY - (ScaleFactor >> 3),
					ScaleFactor >> 2, ScaleFactor >> 2);

				// State bit 2, set on sources by ResetGraph and on queued nodes by the two-tree
				// search, adds an outer ring 12 pixels wide at scale 32 in the tree's colour; bit
				// 1, set on orphans, adds a black ring 10 pixels wide.
				if ((node.State & 2) == 2)
				{
					graphics.DrawEllipse(nodePen,
						nodeX - (ScaleFactor >> 3) - (ScaleFactor >> 4),
						nodeY - (ScaleFactor >> 3) - (ScaleFactor >> 4),
						(ScaleFactor >> 2) + (ScaleFactor >> 3),
						(ScaleFactor >> 2) + (ScaleFactor >> 3));
				}

				if ((node.State & 1) == 1)
				{
					graphics.DrawEllipse(blackPen,
						nodeX - (ScaleFactor >> 3) - (ScaleFactor >> 5),
						nodeY - (ScaleFactor >> 3) - (ScaleFactor >> 5),
						(ScaleFactor >> 2) + (ScaleFactor >> 4),
						(ScaleFactor >> 2) + (ScaleFactor >> 4));
				}

				// Draw node indices:
				if (drawNodeIndices)
				{
					string text = indexNode.ToString(CultureInfo.InvariantCulture);
					SizeF textSize = graphics.MeasureString(text, font);
					graphics.DrawString(text, font, Brushes.White,
						nodeX - textSize.Width / 2,
						nodeY - textSize.Height / 2);
				}
			}

			blackPen.Dispose();
			font.Dispose();

			if (path != null)
			{
				var pathPen = new Pen(Brushes.Black, ScaleFactor / 20f);
				pathPen.CustomEndCap = new System.Drawing.Drawing2D.AdjustableArrowCap(
					ScaleFactor / 16f, ScaleFactor / 16f);

				for (int indexPath = 0; indexPath < path.Count; indexPath++)
				{
					int indexEdge = path[indexPath];
					DrawEdge(graphics, nodesX, nodesY, pathPen, edges[indexEdge]);
				}

				pathPen.Dispose();
			}
		}

		/// <summary>
		/// The source is the partner edge's target. Both ends move inward by up to ScaleFactor/8,
		/// the disc radius, so the arrow cap lands on the rim: at scale 32 with nodes at (0,0) and
		/// (40,0), the line runs from (4,0) to (36,0).
		/// </summary>
		private void DrawEdge(Graphics graphics, int[] nodesX, int[] nodesY, Pen pen, GraphEdge edge)
		{
			int indexNodeSource = edges[edge.EdgeReverse].NodeTarget;
			int indexNodeTarget = edge.NodeTarget;
			int node1X = nodesX[indexNodeSource];
			int node1Y = nodesY[indexNodeSource];
			int node2X = nodesX[indexNodeTarget];
			int node2Y = nodesY[indexNodeTarget];

			double deltaX = node2X - node1X;
			double deltaY = node2Y - node1Y;
			double length = System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
			double delta = System.Math.Min(ScaleFactor >> 3, length);
			double ratio = delta / length;
			node1X = (int) System.Math.Round(node1X + deltaX * ratio);
			node1Y = (int) System.Math.Round(node1Y + deltaY * ratio);
			node2X = (int) System.Math.Round(node2X - deltaX * ratio);
			node2Y = (int) System.Math.Round(node2Y - deltaY * ratio);

			graphics.DrawLine(pen,
				node1X, node1Y,
				node2X, node2Y);
		}
	}
}
