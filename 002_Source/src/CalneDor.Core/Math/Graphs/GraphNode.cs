/*
 * A value type holding a node's label, state and two edge indices. Byte constants name the labels
 * and states, and -1 marks an undefined index.
 */
using System;
using System.Runtime.InteropServices;

namespace CalneDor.Core.Math.Graphs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GraphNode
    {
        public const int IndexUndefined = -1;

        public const byte
            LabelFree = 0,
            LabelSource = 1,
            LabelSink = 2;

        /// <summary>
        /// Bit 0 of a state is FlagOrphaned, and bit 1 is set in both active states. State &amp;
        /// FlagOrphaned is 1 for StateOrphanedPassive (1) and StateOrphanedActive (3), and 0 for
        /// StatePassive (0) and StateActive (2).
        /// </summary>
        public const byte
            StatePassive = 0,
            StateActive = 2,
            StateOrphanedPassive = 1,
            StateOrphanedActive = 3;

        public const byte
            FlagOrphaned = 1;

        /// <summary>
        /// Empty is a node with LabelFree, StatePassive and both edge indices -1. IsEmpty requires
        /// all four fields to match, so it is false for any node with an edge or a non-zero label
        /// or state.
        /// </summary>
        public static readonly GraphNode Empty = new GraphNode(0, 0, -1, -1);

        public byte
            Label,
            State;

        public int
            EdgeFirst,
            EdgeParent;

        public bool IsEmpty
        {
            get { return Equals(Empty); }
        }

        /// <summary>
        /// Label and state are stored without a range check, so any byte value is kept, including
        /// values outside the named constants.
        /// </summary>
        public GraphNode(byte label, byte state, int edgeFirst, int edgeParent)
        {
            Label = label;
            State = state;
            EdgeParent = edgeParent;
            EdgeFirst = edgeFirst;
        }

        #region Overrides

        public override bool Equals(object obj)
        {
            if (!(obj is GraphNode))
                return false;

            GraphNode node = (GraphNode) obj;
            return Label == node.Label && State == node.State
                   && EdgeParent == node.EdgeParent && EdgeFirst == node.EdgeFirst;
        }

        public override int GetHashCode()
        {
            return Label.GetHashCode()
                   ^ State.GetHashCode()
                   ^ EdgeParent.GetHashCode()
                   ^ EdgeFirst.GetHashCode();
        }

        #endregion
    }
}
