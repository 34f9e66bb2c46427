/*
 * Holds an immutable pair of keypoint indices, one in a source set and one in a target set, both
 * non-negative, and compares pairs by both indices. FromXml reads a pair back from a
 * Correspondence element. It checks, in order, the node name, each attribute's presence, each
 * integer parse and the constructor's range rules. ToXml writes the same element and attribute
 * names, so the two methods read and write one format.
 */
#region Using directives

using System;
using System.Xml;
using System.Globalization;

using ComponentOwl.Core;


#endregion

namespace CalneDor.SharpStitch
{
    public sealed class Correspondence : IEquatable<Correspondence>
    {
        public  const string XmlNodeName          = "Correspondence";
        private const string XmlAttrSource        = "indexKeypointSource";
        private const string XmlAttrTarget        = "indexKeypointTarget";

        /// <summary>
        /// Set once in the constructor; equality and the hash code depend only on these two fields.
        /// </summary>
        private readonly int indexKeypointSource;
        private readonly int indexKeypointTarget;

        #region Public properties

        public int IndexKeypointSource
        {
            get
            {
                return indexKeypointSource;
            }
        }

        public int IndexKeypointTarget
        {
            get
            {
                return indexKeypointTarget;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Negative indices are rejected before any field is assigned, so every instance holds
        /// indices of zero or more.
        /// </summary>
        public Correspondence(int indexKeypointSource, int indexKeypointTarget)
        {
            Checks.CheckTrue(indexKeypointSource >= 0, "indexKeypointSource");
            Checks.CheckTrue(indexKeypointTarget >= 0, "indexKeypointTarget");

            this.indexKeypointSource = indexKeypointSource;
            this.indexKeypointTarget = indexKeypointTarget;
        }

        #endregion

        #region Operators

        public static bool operator ==(Correspondence correspondenceA, Correspondence correspondenceB)
        {
            // Two null references compare equal. A null left side against a non-null right side is
            // unequal. Otherwise the interface Equals decides, and it returns false for a null
            // right side.
            return object.ReferenceEquals(correspondenceA, null) ? object.ReferenceEquals(correspondenceB, null) :
                ((IEquatable<Correspondence>)correspondenceA).Equals(correspondenceB);
        }

        public static bool operator !=(Correspondence correspondenceA, Correspondence correspondenceB)
        {
            return !(correspondenceA == correspondenceB);
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            if (!(obj is Correspondence)) {
                return false;
            }

            return ((IEquatable<Correspondence>)this).Equals((Correspondence)obj);
        }

        public override int GetHashCode()
        {
            // XOR of the two indices makes swapped pairs collide: (2, 5) and (5, 2) both hash to
            // 7, while Equals still tells them apart.
            return indexKeypointSource.GetHashCode() ^ indexKeypointTarget.GetHashCode();
        }

        #endregion

        #region IEquatable<Correspondence> implementation

        /// <summary>
        /// Implemented explicitly, so callers reach it through the interface, the object overload
        /// or the operators.
        /// </summary>
        bool IEquatable<Correspondence>.Equals(Correspondence other)
        {
            return !object.ReferenceEquals(other, null) && ((indexKeypointSource == other.indexKeypointSource) &&
                (indexKeypointTarget == other.indexKeypointTarget));
        }

        #endregion

        #region XML deserialization

        public static Correspondence FromXml(XmlNode nodeCorrespondence)
        {
            Checks.CheckNotNull(nodeCorrespondence, "nodeCorrespondence");
            // The element name must match exactly before any attribute is looked up.
            Checks.CheckEqual(nodeCorrespondence.Name, Correspondence.XmlNodeName, "nodeCorrespondence.Name", "XmlNodeName");

            XmlAttribute attrSource = nodeCorrespondence.Attributes[XmlAttrSource];

            if (attrSource == null) {
                throw new SharpStitchException(string.Format("Node {0} not found.", XmlAttrSource, XmlNodeName));
            }

            XmlAttribute attrTarget = nodeCorrespondence.Attributes[XmlAttrTarget];

            if (attrTarget == null) {
                throw new SharpStitchException(string.Format("Node {0} not found.", XmlAttrTarget, XmlNodeName));
            }

            int indexKeypointSource;

            // NumberStyles.Integer with invariant culture accepts an optional sign and surrounding
            // whitespace. A negative value therefore parses here and is rejected by the
            // constructor instead.
            if (!int.TryParse(attrSource.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexKeypointSource))
            {
                throw new SharpStitchException(string.Format("Could not parse indexKeypointSource {0}.", attrSource.Value));
            }

            int indexKeypointTarget;

            if (!int.TryParse(attrTarget.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexKeypointTarget))
            {
                throw new SharpStitchException(string.Format("Could not parse indexKeypointTarget {0}.", attrTarget.Value));
            }

            return new Correspondence(indexKeypointSource, indexKeypointTarget);
        }

        #endregion

        #region XML serialization

        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");

            writer.WriteStartElement(XmlNodeName);
            // Uses the same attribute names that FromXml looks up.
            writer.WriteAttributeString(XmlAttrSource, IndexKeypointSource.ToString());
            writer.WriteAttributeString(XmlAttrTarget, IndexKeypointTarget.ToString());
            writer.WriteEndElement();
        }

        #endregion
    }
}
