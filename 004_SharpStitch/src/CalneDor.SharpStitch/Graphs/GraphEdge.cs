/*
 * Represents a directed link between two graph nodes, identified by their integer indices. It
 * carries the point correspondences found between the two nodes and a Transform relating them.
 * Instances come either from the constructor or from FromXml, and ToXml writes them back in the
 * same element layout. The source index is not written, so whoever reads the XML must pass it to
 * FromXml. The Transform is the only part that can change after construction, and only from inside
 * the assembly.
 */
namespace CalneDor.SharpStitch
{
    using ComponentOwl.Core;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Xml;

    public sealed class GraphEdge
    {
        public const string XmlNodeName = "GraphEdge";
        private const string XmlNodeNameCorrespondences = "Correspondences";
        private const string XmlNodeAttributeIndexNodeTarget = "indexNodeTarget";
        private readonly int _indexNodeSource;
        private readonly int _indexNodeTarget;
        private readonly ReadOnlyCollection<Correspondence> _correspondences;
        /// <summary>
        /// This is the only mutable field; it is replaced through the internal Transform setter,
        /// which rejects null.
        /// </summary>
        private Transform _transform;

        public int IndexNodeSource
        {
            get { return _indexNodeSource; }
        }

        public int IndexNodeTarget
        {
            get { return _indexNodeTarget; }
        }

        public ReadOnlyCollection<Correspondence> Correspondences
        {
            get { return _correspondences; }
        }

        public Transform Transform
        {
            get
            {
                return _transform;
            }
            internal set
            {
                Checks.CheckNotNull(value, "value");
                _transform = value;
            }
        }

        public GraphEdge(int indexNodeSource, int indexNodeTarget, ReadOnlyCollection<Correspondence> correspondences, Transform transform)
        {
            Checks.CheckTrue(indexNodeSource >= 0, "indexNodeSource >= 0");
            Checks.CheckTrue(indexNodeTarget >= 0, "indexNodeTarget >= 0");
            // An edge from a node to itself is rejected, as are negative indices.
            Checks.CheckNotEqual(indexNodeSource, indexNodeTarget, "indexNodeSource", "indexNodeTarget");
            Checks.CheckCollection(correspondences, "correspondences");
            Checks.CheckNotNull(transform, "transform");
            _indexNodeSource = indexNodeSource;
            _indexNodeTarget = indexNodeTarget;
            _correspondences = correspondences;
            _transform = transform;
        }

        /// <summary>
        /// Parses a &lt;GraphEdge&gt; element. The source index is a parameter because ToXml writes
        /// only the target. The target index, the correspondences and the Transform all come from
        /// the element, and each missing or malformed part throws SharpStitchException.
        /// </summary>
        public static GraphEdge FromXml(XmlNode nodeGraphEdge, int indexNodeSource)
        {
            Checks.CheckNotNull(nodeGraphEdge, "nodeGraphEdge");
            Checks.CheckEqual(nodeGraphEdge.Name, XmlNodeName, "nodeGraphEdge.Name", "\"GraphEdge\"");
            Checks.CheckTrue(indexNodeSource >= 0, "indexNodeSource >= 0");
            XmlAttribute attributeEdgeTarget = nodeGraphEdge.Attributes[XmlNodeAttributeIndexNodeTarget];
            if (attributeEdgeTarget == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", XmlNodeAttributeIndexNodeTarget, XmlNodeName));
            }
            int indexNodeTarget;
            // Parsing uses the invariant culture. A target that is negative or equal to the source
            // passes here and is rejected later by the constructor.
            if (!int.TryParse(attributeEdgeTarget.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out indexNodeTarget))
            {
                throw new SharpStitchException(string.Format("\"{0}\" is not a valid indexNodeTarget", attributeEdgeTarget.Value));
            }
            // The XPath is relative to the edge element, so only <Correspondence> elements nested
            // under a <Correspondences> child are read. An empty wrapper, or none at all, throws.
            XmlNodeList listNodeCorrespondences = nodeGraphEdge.SelectNodes(string.Format("{0}/{1}", XmlNodeNameCorrespondences, Correspondence.XmlNodeName));
            if (listNodeCorrespondences == null || listNodeCorrespondences.Count == 0)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have one or more <{0}> child nodes", Correspondence.XmlNodeName, XmlNodeName));
            }
            var listCorrespondences = new System.Collections.Generic.List<Correspondence>();
            foreach (XmlNode nodeCorrespondence in listNodeCorrespondences)
            {
                var correspondence = Correspondence.FromXml(nodeCorrespondence);
                listCorrespondences.Add(correspondence);
            }
            XmlNode nodeTransform = nodeGraphEdge.SelectSingleNode("Transform");
            if (nodeTransform == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have <{0}> child node", "Transform", XmlNodeName));
            }
            Transform transform = CalneDor.SharpStitch.Transform.FromXml(nodeTransform);
            return new GraphEdge(indexNodeSource, indexNodeTarget, listCorrespondences.AsReadOnly(), transform);
        }

        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");
            writer.WriteStartElement(XmlNodeName);
            writer.WriteAttributeString(XmlNodeAttributeIndexNodeTarget, this._indexNodeTarget.ToString());
            // Correspondences are wrapped in one <Correspondences> element, matching the path
            // FromXml selects, and the Transform element follows it.
            writer.WriteStartElement(XmlNodeNameCorrespondences);
            foreach (Correspondence correspondence in this._correspondences)
            {
                correspondence.ToXml(writer);
            }
            writer.WriteEndElement();
            this.Transform.ToXml(writer);
            writer.WriteEndElement();
        }
    }
}
