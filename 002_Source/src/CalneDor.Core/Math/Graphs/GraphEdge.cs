/*
 * A value type holding an edge's residual capacity and three int indices, with -1 marking an
 * undefined index. Sequential layout keeps the four ints in declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace CalneDor.Core.Math.Graphs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GraphEdge
    {
        public const int IndexUndefined = -1;
        /// <summary>
        /// Empty has capacity 0 and every index -1. IsEmpty compares all four fields, so an edge
        /// with capacity 5 and all indices -1 is not empty.
        /// </summary>
        public static readonly GraphEdge Empty = new GraphEdge(0, -1, -1, -1);

        public int
            ResidualCapacity,
            NodeTarget,
            EdgeNext,
            EdgeReverse;

        public bool IsEmpty
        {
            // This goes through the object overload of Equals, so Empty is boxed on each call.
            get { return Equals(Empty); }
        }

        public GraphEdge(int residualCapacity, int nodeTarget, int edgeNext, int edgeReverse)
        {
            ResidualCapacity = residualCapacity;
            NodeTarget = nodeTarget;
            EdgeNext = edgeNext;
            EdgeReverse = edgeReverse;
        }

        #region Overrides

        public override bool Equals(object obj)
        {
            if (!(obj is GraphEdge))
                return false;

            GraphEdge edge = (GraphEdge) obj;
            return ResidualCapacity == edge.ResidualCapacity && NodeTarget == edge.NodeTarget
                   && EdgeNext == edge.EdgeNext && EdgeReverse == edge.EdgeReverse;
        }

        public override int GetHashCode()
        {
            // Combines the field hashes with XOR, so edges that swap two field values hash alike:
            // target 1 with next 2 matches target 2 with next 1.
            return ResidualCapacity.GetHashCode()
                   ^ NodeTarget.GetHashCode()
                   ^ EdgeNext.GetHashCode()
                   ^ EdgeReverse.GetHashCode();
        }

        #endregion
    }
}
