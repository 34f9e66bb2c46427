/*
 * Computes a maximum flow on a Graph in place by repeatedly finding a source-to-sink path through
 * edges with residual capacity and pushing the path's smallest residual along it. FromType picks
 * one of three searches: depth-first, breadth-first, or two search trees grown from the sources
 * and sinks that are kept and repaired between augmentations. ComputeMaxFlow gathers label 1 nodes
 * as sources and label 2 nodes as sinks and hands them to the chosen search, which uses each
 * node's Label, State and EdgeParent as scratch space. The result is read afterwards from the
 * edges' ResidualCapacity, and ShowProgress events carry the graph, iteration, a stage name and,
 * after augmenting, the path's edge indices.
 */
using System;
using System.Collections.Generic;

namespace CalneDor.Core.Math.Graphs
{
	public abstract class MaxFlowAlgorithm
	{
		private const int DefaultShowProgressInterval = 1000;
		/// <summary>
		/// Progress is reported on iterations that are multiples of this; 1 reports each one, and 0
		/// makes the first modulo throw DivideByZeroException.
		/// </summary>
		private int showProgressInterval = DefaultShowProgressInterval;
		public int ShowProgressInterval
		{
			get { return showProgressInterval; }
			set { showProgressInterval = value; }
		}

		protected MaxFlowAlgorithm()
		{
		}

		/// <summary>
		/// Any other value, such as an undefined cast, throws ApplicationException naming it.
		/// </summary>
		public static MaxFlowAlgorithm FromType(MaxFlowAlgorithmType type)
		{
			MaxFlowAlgorithmType fieldType = type;
			switch (fieldType)
			{
				case MaxFlowAlgorithmType.FordFulkerson:
					return new FordFulkersonMaxFlowAlgorithm();
				case MaxFlowAlgorithmType.EdmondsKarp:
					return new EdmondsKarpMaxFlowAlgorithm();
				case MaxFlowAlgorithmType.BoykovKolmogorov:
					return new BoykovKolmogorovMaxFlowAlgorithm();
				default:
					throw new ApplicationException(string.Format(
						"Unknown max-flow algorithm type: '{0}'.", type));
			}
		}

		/// <summary>
		/// Label 1 nodes become sources and label 2 nodes become sinks; other nodes are left to the
		/// search.
		/// </summary>
		public void ComputeMaxFlow(Graph graph)
		{
			GraphNode[] nodes = graph.Nodes;
			int nodesCount = graph.Nodes.Length;
			var sourceNodes = new List<int>(nodesCount);
			var sinkNodes = new List<int>(nodesCount);
			for (int nodeIndex = 0; nodeIndex < nodesCount; nodeIndex++)
			{
				GraphNode node = nodes[nodeIndex];
				if (node.Label == 1)
				{
					sourceNodes.Add(nodeIndex);
				}
				if (node.Label == 2)
				{
					sinkNodes.Add(nodeIndex);
				}
			}

			ComputeMaxFlow(graph, sourceNodes, sinkNodes);
		}

		/// <summary>
		/// Sources get State 2 and all other nodes get 0, every parent link is cleared, and labels
		/// are kept. The searches stop tracing a path at a node with EdgeParent -1, so sources need
		/// this before a run.
		/// </summary>
		public void ResetGraph(GraphNode[] nodes, GraphEdge[] edges)
		{
			for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
			{
				GraphNode node = nodes[indexNode];
				nodes[indexNode].State = (byte) (node.Label == 1 ? 2 : 0);
				nodes[indexNode].EdgeParent = -1;
			}
		}

		protected abstract void ComputeMaxFlow(Graph graph, List<int> sourceNodes, List<int> sinkNodes);

		public event ShowProgressEventHandler ShowProgress;

		protected void OnShowProgress(ShowProgressEventArgs eventArgs)
		{
			if (ShowProgress != null)
			{
				ShowProgress(this, eventArgs);
			}
		}
	}

	internal sealed class FordFulkersonMaxFlowAlgorithm : MaxFlowAlgorithm
	{
		/// <summary>
		/// Repeats a depth-first search for a source-to-sink path, augments along it and wipes the
		/// search state, until a search fails. A reached node takes its predecessor's label, which
		/// doubles as the visited mark, and records the edge it came in on as EdgeParent.
		/// </summary>
		protected override void ComputeMaxFlow(Graph graph, List<int> sourceNodes, List<int> sinkNodes)
		{
			GraphNode[] nodes = graph.Nodes;
			GraphEdge[] edges = graph.Edges;

			var edgePath = new List<int>();

			int edgeIndex;

			int iteration = 0;
			var order = new Stack<int>(nodes.Length);
			while (true)
			{
				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "0-start", null));
				}

				GraphNode currentNode;
				GraphNode finalNode = GraphNode.Empty;
				order.Clear();
				// Pushed in reverse so the first listed source is on top.
				for (int index = sourceNodes.Count - 1; index >= 0; index--)
				{
					order.Push(sourceNodes[index]);
				}

				// DFS: compute an augmenting path
				bool sinkFound = false;
				// The top node is rescanned from its first edge on each pass and advances to the
				// first unvisited neighbour over an edge with residual left; it is popped only
				// when none is left. Reaching a label 2 node ends the search with that sink's
				// EdgeParent set.
				while (order.Count != 0)
				{
					currentNode = nodes[order.Peek()];
					edgeIndex = currentNode.EdgeFirst;
					bool nodePushed = false;
					while (edgeIndex != -1)
					{
						GraphEdge edge = edges[edgeIndex];
						if (edge.ResidualCapacity != 0)
						{
							int nodeTargetIndex = edge.NodeTarget;
							GraphNode nodeTarget = nodes[nodeTargetIndex];
							if (nodeTarget.Label == 0)
							{
								nodes[edge.NodeTarget] = new GraphNode(currentNode.Label, nodeTarget.State,
									nodeTarget.EdgeFirst, edgeIndex);
								order.Push(nodeTargetIndex);
								nodePushed = true;
								break;
							}

							if (nodeTarget.Label == 2)
							{
								nodes[edge.NodeTarget] = new GraphNode(nodeTarget.Label, nodeTarget.State,
									nodeTarget.EdgeFirst, edgeIndex);
								finalNode = nodes[edge.NodeTarget];
								sinkFound = true;
								break;
							}
						}

						edgeIndex = edge.EdgeNext;
					}

					if (sinkFound)
					{
						break;
					}

					if (!nodePushed)
					{
						order.Pop();
					}
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "1-search", null));
				}

				// No path remains, so the flow is maximal. This failed search is not wiped, so
				// every node reachable from a source through edges with residual left keeps label
				// 1, marking the source side of a minimum cut.
				if (finalNode.IsEmpty)
				{
					break;
				}

				// augment:
				edgePath.Clear();

				// find minimum residual capacity on an augmenting path (from sink to source)
				currentNode = finalNode;
				int minResidualCapacity = int.MaxValue;
				// Each edge's source is its partner's target, and the walk ends at a node without
				// a parent, which is a source. With residuals 5, 3 and 7 along the path, the
				// bottleneck is 3.
				do
				{
					edgeIndex = currentNode.EdgeParent;
					GraphEdge edge = edges[edgeIndex];
					edgePath.Add(edgeIndex);
					minResidualCapacity = System.Math.Min(minResidualCapacity, edge.ResidualCapacity);
					currentNode = nodes[edges[edge.EdgeReverse].NodeTarget];
				} while (currentNode.EdgeParent != -1);

				// update the residual.
				// fist, update the forward edges, that is the ones in direction of the flow:
				foreach (int indexEdge in edgePath)
				{
					// Continuing that example, forward residuals become 2, 0 and 4 and each
					// partner gains 3, so later paths can push flow back.
					edges[indexEdge].ResidualCapacity -= minResidualCapacity;
					edges[edges[indexEdge].EdgeReverse].ResidualCapacity += minResidualCapacity;
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "2-augment", edgePath));
				}

				// clean-up: reset the nodes
				for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
				{
					// Also clears any State that ResetGraph set; sources and sinks get their
					// labels back below, so the next search starts clean.
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(0, 0, currentNode.EdgeFirst, -1);
				}
				foreach (int indexNode in sourceNodes)
				{
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(1, 0, currentNode.EdgeFirst, -1);
				}
				foreach (int indexNode in sinkNodes)
				{
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(2, 0, currentNode.EdgeFirst, -1);
				}

				iteration++;
			}
		}
	}

	internal sealed class EdmondsKarpMaxFlowAlgorithm : MaxFlowAlgorithm
	{
		/// <summary>
		/// Same loop as the depth-first version but with a queue, so each path found has the fewest
		/// edges.
		/// </summary>
		protected override void ComputeMaxFlow(Graph graph, List<int> sourceNodes, List<int> sinkNodes)
		{
			GraphNode[] nodes = graph.Nodes;
			GraphEdge[] edges = graph.Edges;

			var edgePath = new List<int>();

			int edgeIndex;

			int iteration = 0;
			var queue = new Queue<int>(nodes.Length);
			while (true)
			{
				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "0-start", null));
				}

				GraphNode currentNode;
				GraphNode finalNode = GraphNode.Empty;
				queue.Clear();
				foreach (int indexNode in sourceNodes)
				{
					queue.Enqueue(indexNode);
				}

				// BFS: compute shortest augmenting path
				bool sinkFound = false;
				// The front node stays queued while it has unvisited neighbours over edges with
				// residual left: each pass enqueues one of them in list order and rescans, and the
				// node is dequeued only when none is left, which keeps breadth-first order. The
				// sink is detected while scanning the front node, so the first front node next to
				// a sink yields a shortest path.
				while (queue.Count != 0)
				{
					currentNode = nodes[queue.Peek()];
					edgeIndex = currentNode.EdgeFirst;
					bool nodeEnqueued = false;
					while (edgeIndex != -1)
					{
						GraphEdge edge = edges[edgeIndex];
						if (edge.ResidualCapacity != 0)
						{
							int nodeTargetIndex = edge.NodeTarget;
							GraphNode nodeTarget = nodes[nodeTargetIndex];
							if (nodeTarget.Label == 0)
							{
								nodes[edge.NodeTarget] = new GraphNode(currentNode.Label, nodeTarget.State,
									nodeTarget.EdgeFirst, edgeIndex);
								queue.Enqueue(nodeTargetIndex);
								nodeEnqueued = true;
								break;
							}

							if (nodeTarget.Label == 2)
							{
								nodes[edge.NodeTarget] = new GraphNode(nodeTarget.Label, nodeTarget.State,
									nodeTarget.EdgeFirst, edgeIndex);
								finalNode = nodes[edge.NodeTarget];
								sinkFound = true;
								break;
							}
						}

						edgeIndex = edge.EdgeNext;
					}

					if (sinkFound)
					{
						break;
					}

					if (!nodeEnqueued)
					{
						queue.Dequeue();
					}
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "1-search", null));
				}

				if (finalNode.IsEmpty)
				{
					break;
				}

				// augment:
				edgePath.Clear();

				// find minimum residual capacity on an augmenting path ( from sink to source )
				currentNode = finalNode;
				int minResidualCapacity = int.MaxValue;
				do
				{
					edgeIndex = currentNode.EdgeParent;
					GraphEdge edge = edges[edgeIndex];
					edgePath.Add(edgeIndex);
					minResidualCapacity = System.Math.Min(minResidualCapacity, edge.ResidualCapacity);
					currentNode = nodes[edges[edge.EdgeReverse].NodeTarget];
				} while (currentNode.EdgeParent != -1);

				// update the residual.
				// fist, update the forward edges, that is the ones in direction of the flow:
				foreach (int indexEdge in edgePath)
				{
					edges[indexEdge].ResidualCapacity -= minResidualCapacity;
					edges[edges[indexEdge].EdgeReverse].ResidualCapacity += minResidualCapacity;
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "2-augment", edgePath));
				}

				// clean-up: reset the nodes
				for (int indexNode = 0; indexNode < nodes.Length; indexNode++)
				{
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(0, 0, currentNode.EdgeFirst, -1);
				}
				foreach (int indexNode in sourceNodes)
				{
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(1, 0, currentNode.EdgeFirst, -1);
				}
				foreach (int indexNode in sinkNodes)
				{
					currentNode = nodes[indexNode];
					nodes[indexNode] = new GraphNode(2, 0, currentNode.EdgeFirst, -1);
				}

				iteration++;
			}
		}
	}

	internal sealed class BoykovKolmogorovMaxFlowAlgorithm : MaxFlowAlgorithm
	{
		/// <summary>
		/// Keeps two search trees between augmentations: label 1 nodes hanging from sources and
		/// label 2 nodes hanging from sinks, with each node's EdgeParent being the edge from its
		/// parent into it. State bit 2 marks an active node waiting in a growth queue, and bit 1
		/// marks an orphan cut off from its tree. Each round grows the trees until an edge joins
		/// them, pushes the bottleneck along the joined path, then re-attaches or frees the orphans
		/// made by saturated edges.
		/// </summary>
		protected override void ComputeMaxFlow(Graph graph, List<int> sourceNodes, List<int> sinkNodes)
		{
			GraphNode[] nodes = graph.Nodes;
			GraphEdge[] edges = graph.Edges;

			GraphNode currentNode;
			var edgePath1 = new List<int>();
			var edgePath2 = new List<int>();
			var hybridPath = new List<int>();

			int edgeIndex;

			int iteration = 0;

			// initialize (A = {S}, B = {T}):
			var queueS = new Queue<int>(nodes.Length);
			var queueT = new Queue<int>(nodes.Length);
			// Done once before the loop, because the trees persist from round to round.
			foreach (int indexNode in sourceNodes)
			{
				currentNode = nodes[indexNode];
				nodes[indexNode] = new GraphNode(currentNode.Label, 2, currentNode.EdgeFirst, currentNode.EdgeParent);
				queueS.Enqueue(indexNode);
			}
			foreach (int indexNode in sinkNodes)
			{
				currentNode = nodes[indexNode];
				nodes[indexNode] = new GraphNode(currentNode.Label, 2, currentNode.EdgeFirst, currentNode.EdgeParent);
				queueT.Enqueue(indexNode);
			}
			var queueOrphans = new Queue<int>(nodes.Length);

			// main loop:
			while (true)
			{
				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "0-start", null));
				}

				int indexNode;
				GraphEdge edge;
				int indexNodeSource1, indexNodeTarget1;

				// 1) (Growth stage) grow search trees S and T until they touch giving an S-T path
				int indexMiddleNode = -1;
				// Takes one node from each queue per round. Entries are dropped lazily: a front
				// node that left its tree or is no longer active is discarded.
				while (queueS.Count != 0 || queueT.Count != 0)
				{
					// set next active node from active queue S:
					if (queueS.Count != 0)
					{
						indexNode = queueS.Peek();
						currentNode = nodes[indexNode];
						if (currentNode.Label != 1 ||
						    currentNode.State != 2)
						{
							queueS.Dequeue();
							continue;
						}
						else
						{
							// growth from S finding edges in the search tree
							// (iterating all neighboring nodes reachable from S):
							edgeIndex = currentNode.EdgeFirst;
							while (edgeIndex != -1)
							{
								edge = edges[edgeIndex];
								// A free neighbour joins S with this edge as its parent. A T
								// neighbour means the trees touch, and this edge becomes the
								// meeting edge while the current node stays queued and active for
								// the next round.
								if (edge.ResidualCapacity > 0)
								{
									int indexNodeTarget = edge.NodeTarget;
									GraphNode nodeTarget = nodes[indexNodeTarget];
									if (nodeTarget.Label == 0)
									{
										nodes[indexNodeTarget] = new GraphNode(1, 2, nodeTarget.EdgeFirst, edgeIndex);
										queueS.Enqueue(indexNodeTarget);
									}
									else if (nodeTarget.Label == 2)
									{
										indexMiddleNode = edgeIndex;
										break;
									}
								}

								edgeIndex = edge.EdgeNext;
							}

							if (indexMiddleNode != -1)
							{
								break;
							}

							// dequeue the finished node:
							nodes[indexNode] = new GraphNode(1, 0, currentNode.EdgeFirst, currentNode.EdgeParent);
							queueS.Dequeue();
						}
					}
					if (queueT.Count != 0)
					{
						indexNode = queueT.Peek();
						currentNode = nodes[indexNode];
						if (currentNode.Label != 2 ||
						    currentNode.State != 2)
						{
							queueT.Dequeue();
						}
						else
						{
							// growth from T finding edges in the search tree
							// (iterating all neighboring nodes reachable from T):
							edgeIndex = currentNode.EdgeFirst;
							while (edgeIndex != -1)
							{
								edge = edges[edgeIndex];
								// A T node grows toward neighbours that can still send flow into
								// it, so the partner's residual is tested. The stored parent edge
								// runs from this node to its new child, and a meeting records the
								// partner so that the meeting edge runs from S to T, as in the S
								// case.
								if (edges[edge.EdgeReverse].ResidualCapacity > 0)
								{
									int indexNodeTarget = edge.NodeTarget;
									GraphNode nodeTarget = nodes[indexNodeTarget];
									if (nodeTarget.Label == 0)
									{
										nodes[indexNodeTarget] = new GraphNode(2, 2, nodeTarget.EdgeFirst, edgeIndex);
										queueT.Enqueue(indexNodeTarget);
									}
									else if (nodeTarget.Label == 1)
									{
										indexMiddleNode = edge.EdgeReverse;
										break;
									}
								}

								edgeIndex = edge.EdgeNext;
							}

							if (indexMiddleNode != -1)
							{
								break;
							}

							// dequeue the finished node:
							nodes[indexNode] = new GraphNode(2, 0, currentNode.EdgeFirst, currentNode.EdgeParent);
							queueT.Dequeue();
						}
					}
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "1-growth", null));
				}

				// there is no path at all from S to T; thus, the flow is maximized:
				if (indexMiddleNode == -1)
				{
					// Both queues drained with no meeting, so the flow is maximal, and labels are
					// left showing the final trees.
					break;
				}

				// at this point we have a path from S to T:
				GraphEdge edgeMiddle = edges[indexMiddleNode];

				// find the minimal residual capacity between S and T; thus, the
				// path with the maximum flow that can be "pushed" to the next path:
				int minResidualCapacity = edgeMiddle.ResidualCapacity;
				// The S half is walked from the meeting edge's S end up to its root and reversed
				// into root-first order. The T half walks from the T end to its root, storing each
				// parent edge's partner so every edge points in the direction of flow. The
				// bottleneck covers both halves and the meeting edge.
				edgePath1.Clear();
				currentNode = nodes[edges[edgeMiddle.EdgeReverse].NodeTarget];
				while (currentNode.EdgeParent != -1)
				{
					int indexEdge = currentNode.EdgeParent;
					GraphEdge edgex = edges[indexEdge];
					edgePath1.Add(indexEdge);
					minResidualCapacity = System.Math.Min(
						minResidualCapacity, edgex.ResidualCapacity);
					currentNode = nodes[edges[edgex.EdgeReverse].NodeTarget];
				}
				edgePath1.Reverse();

				edgePath2.Clear();
				currentNode = nodes[edgeMiddle.NodeTarget];
				while (currentNode.EdgeParent != -1)
				{
					int indexEdge = currentNode.EdgeParent;
					GraphEdge edgex = edges[indexEdge];
					int edgeIndex2 = edgex.EdgeReverse;
					GraphEdge edge2 = edges[edgeIndex2];
					edgePath2.Add(edgeIndex2);
					minResidualCapacity = System.Math.Min(
						minResidualCapacity, edge2.ResidualCapacity);
					currentNode = nodes[edge2.NodeTarget];
				}

				// push the flow through the path; mark saturated or re-linked
				// the edges with orphans into the orphans queue:
				hybridPath.Clear();
				hybridPath.AddRange(edgePath1);
				hybridPath.Add(indexMiddleNode);
				hybridPath.AddRange(edgePath2);

				// A tree edge left at 0 orphans the node below it. With a bottleneck of 2, an S
				// edge at residual 2 is zeroed and its target orphaned, while one at 4 drops to 2
				// and its child stays attached. The meeting edge belongs to neither tree, so
				// saturating it orphans nobody.
				foreach (int indexEdge2 in edgePath1)
				{
					GraphEdge edge2 = edges[indexEdge2];
					if (edge2.ResidualCapacity == minResidualCapacity)
					{
						edges[indexEdge2].ResidualCapacity = 0;
						indexNodeSource1 = edge2.NodeTarget;
						nodes[indexNodeSource1].State |= 1;
						queueOrphans.Enqueue(indexNodeSource1);
					}
					else
					{
						edges[indexEdge2].ResidualCapacity -= minResidualCapacity;
					}
					edges[edge2.EdgeReverse].ResidualCapacity += minResidualCapacity;
				}
				edges[indexMiddleNode].ResidualCapacity -= minResidualCapacity;
				edges[edgeMiddle.EdgeReverse].ResidualCapacity += minResidualCapacity;
				foreach (int indexEdge2 in edgePath2)
				{
					GraphEdge edge2 = edges[indexEdge2];
					int indexEdge1 = edge2.EdgeReverse;
					// On the T side, the node below is the target of the tree's parent edge, which
					// is the partner of this flow edge.
					if (edges[indexEdge2].ResidualCapacity == minResidualCapacity)
					{
						edges[indexEdge2].ResidualCapacity = 0;
						indexNodeTarget1 = edges[indexEdge1].NodeTarget;
						nodes[indexNodeTarget1].State |= 1;

						queueOrphans.Enqueue(indexNodeTarget1);
					}
					else
					{
						edges[indexEdge2].ResidualCapacity -= minResidualCapacity;
					}
					edges[indexEdge1].ResidualCapacity += minResidualCapacity;
				}

				if (iteration % ShowProgressInterval == 0)
				{
					OnShowProgress(new ShowProgressEventArgs(graph, iteration, "2-augment", hybridPath));
				}

				// 3) (Adoption stage) start processing the orphans in the queue (until empty):
				int adoptionIteration = 0;
				// An orphan may be queued more than once; entries whose orphan bit is already
				// clear were adopted and are skipped.
				while (queueOrphans.Count != 0)
				{
					int indexOrphan = queueOrphans.Dequeue();
					GraphNode orphanNode = nodes[indexOrphan];
					if ((orphanNode.State & 1) != 1)
					{
						continue;
					}

					// first, try to find a valid parent from the orphan's edge list:
					bool adopted = false;
					edgeIndex = orphanNode.EdgeFirst;
					while (edgeIndex != -1)
					{
						GraphEdge orphanEdge = edges[edgeIndex];
						int indexNodeParent = orphanEdge.NodeTarget;
						GraphNode parentNode = nodes[indexNodeParent];
						// A candidate must be in the same tree and able to carry flow toward the
						// root: from candidate to orphan in S, or from orphan to candidate in T.
						if (parentNode.Label != orphanNode.Label)
						{
							edgeIndex = orphanEdge.EdgeNext;
							continue;
						}
						if (orphanNode.Label == 1 &&
							edges[orphanEdge.EdgeReverse].ResidualCapacity == 0)
						{
							edgeIndex = orphanEdge.EdgeNext;
							continue;
						}
						if (orphanNode.Label == 2 &&
							edges[edgeIndex].ResidualCapacity == 0)
						{
							edgeIndex = orphanEdge.EdgeNext;
							continue;
						}

						// Walks the candidate's chain toward its root. Meeting any orphan,
						// including the candidate itself or this orphan when the candidate lies
						// below it, rejects the candidate, so adoption never creates a cycle or
						// hangs on a cut branch.
						GraphNode currentNode1 = parentNode;
						while ((currentNode1.State & 1) != 1 &&
							   currentNode1.EdgeParent != -1)
						{
							int edgeIndex1 = edges[currentNode1.EdgeParent].EdgeReverse;
							GraphEdge edge1 = edges[edgeIndex1];
							currentNode1 = nodes[edge1.NodeTarget];
						}
						// An intact chain was found: the orphan becomes active again with its
						// orphan bit cleared and the edge from the candidate into it as its
						// parent.
						if ((currentNode1.State & 1) != 1)
						{
							// parent is found, set as orphan's parent (orphan is adopted okay):
							nodes[indexOrphan] = new GraphNode(orphanNode.Label, 2, orphanNode.EdgeFirst, orphanEdge.EdgeReverse);
							adopted = true;
							break;
						}

						edgeIndex = orphanEdge.EdgeNext;
					}

					// Not adopted: the orphan's same-tree neighbours are updated first, then the
					// orphan is freed with label 0.
					if (!adopted)
					{
						// second, if no parent is found, then find new suitable parents and
						// add to the orphans queue:
						edgeIndex = orphanNode.EdgeFirst;
						while (edgeIndex != -1)
						{
							GraphEdge orphanEdge = edges[edgeIndex];
							int indexNodeTarget = orphanEdge.NodeTarget;
							GraphNode newParentNode = nodes[indexNodeTarget];
							if (newParentNode.Label != orphanNode.Label)
							{
								edgeIndex = orphanEdge.EdgeNext;
								continue;
							}
							// A neighbour that could have served as parent is made active and
							// requeued, keeping its orphan bit, so it can regrow into the freed
							// node.
							if (orphanNode.Label == 1 &&
								edges[orphanEdge.EdgeReverse].ResidualCapacity > 0 ||
								orphanNode.Label == 2 &&
								edges[edgeIndex].ResidualCapacity > 0)
							{
								nodes[indexNodeTarget].State = (byte) (2 | (newParentNode.State & 1));
								if (orphanNode.Label == 1)
								{
									queueS.Enqueue(indexNodeTarget);
								}
								else
								{
									queueT.Enqueue(indexNodeTarget);
								}
							}
							// A neighbour whose parent is this orphan becomes an orphan itself,
							// with no parent, and is queued for adoption.
							if (newParentNode.EdgeParent != -1 &&
								edges[edges[newParentNode.EdgeParent].EdgeReverse].NodeTarget == indexOrphan)
							{
								nodes[indexNodeTarget] = new GraphNode(newParentNode.Label,
									(byte) (newParentNode.State | 1),
									newParentNode.EdgeFirst, -1);
								queueOrphans.Enqueue(indexNodeTarget);
							}
							edgeIndex = orphanEdge.EdgeNext;
						}

						// no valid parent is found, reset orphan node:
						nodes[indexOrphan] = new GraphNode(0, 0, orphanNode.EdgeFirst, -1);
					}

					// In a reported iteration, each processed orphan raises its own event,
					// numbered with three-digit padding.
					if (iteration % ShowProgressInterval == 0)
					{
						OnShowProgress(new ShowProgressEventArgs(graph, iteration, string.Format("3-adopt-{0:D3}-node-{1:D3}", adoptionIteration, indexOrphan), null));
					}
					adoptionIteration++;
				}

				iteration++;
			}
		}
	}
}
