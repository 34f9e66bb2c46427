/*
 * Abstract base for the image transforms: it owns a fixed-length parameter vector that each
 * subclass reads and writes through named properties, and builds shared operations on the
 * subclass's matrix conversions. FromType is the single factory that Clone, Add, GetInverse and
 * FromXml use to make a fresh instance of the right kind. ToXml and FromXml share one element
 * layout, with the parameters joined by semicolons in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

using ComponentOwl.Core;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace CalneDor.SharpStitch
{
    /// <summary>
    /// Transform that deforms in some way a given bitmap
    /// </summary>
    public abstract class Transform : ICloneable
    {
        public const string XmlNodeName = "Transform";

        private const string XmlAttributeNameType = "type";
        private const string XmlAttributeNameParameters = "parameters";
        private const char XmlParametersSeparator = ';';

        /// <summary>
        /// Its length is fixed by the subclass constructor and checked again by the Parameters
        /// setter and by FromXml.
        /// </summary>
        private Vector<double> p;

        public abstract TransformType Type
        {
            get;
        }

        public abstract byte MinimumSupport
        {
            get;
        }

        public Vector<double> Parameters
        {
            get
            {
                return this.p;
            }

            // The setter stores the given vector reference rather than copying its values, so
            // later changes to that vector also change this transform.
            set
            {
                Checks.CheckNotNull(value, "value");
                Checks.CheckEqual(value.Count, this.p.Count, "value.Count", "this.Parameters.Count");

                this.p = value;
            }
        }

        protected Transform(int parameterCount)
        {
            // create corresponding vector of parameters
            this.p = new DenseVector(parameterCount);
            // Reset calls the subclass's FromMatrix before the subclass constructor body runs, so
            // it can rely only on p, which the line above has just allocated; every new transform
            // starts as the identity.
            Reset();
        }

        public static Transform FromType(TransformType type)
        {
            switch (type)
            {
                case TransformType.Translation:
                    return new TranslationTransform();

                case TransformType.Affine:
                    return new AffineTransform();

                case TransformType.Projective:
                    return new ProjectiveTransform();

                case TransformType.Rotation:
                    return new RotationTransform();

                default:
                    // Any type not listed above, including undefined enum values, throws.
                    throw new ApplicationException(string.Format(Messages._1EXCEPTION, type));
            }
        }

        public abstract void FromMatrix(Matrix matrix);

        public abstract Matrix ToMatrix();

        /// <summary>
        /// The result takes this transform's type, not other's, and is built from other's matrix
        /// times this one's; when this is affine, AffineTransform.FromMatrix keeps only the top two
        /// rows, so any projective part of other is dropped.
        /// </summary>
        public Transform Add(Transform other)
        {
            Transform t = Transform.FromType(this.Type);
            t.FromMatrix(other.ToMatrix().Multiply(ToMatrix()));

            return t;
        }

        public object Clone()
        {
            Transform t = Transform.FromType(this.Type);
            // The same type means the same parameter count, so CopyTo fills the new vector element
            // by element without sharing storage.
            this.p.CopyTo(t.p);

            return t;
        }

        public Transform GetInverse()
        {
            Transform t = Transform.FromType(this.Type);
            Matrix m1 = this.ToMatrix();
            Matrix m2 = m1.Inverse();
            // An empty result from Inverse is treated as a singular matrix, and callers such as
            // CheckCorners must handle the null.
            if (m2.IsEmpty)
            {
                return null;
            }

            t.FromMatrix(m2);

            return t;
        }

        public void Reset()
        {
            // The identity is written through the subclass's FromMatrix, so each type stores only
            // the identity entries its layout holds, e.g. 1, 0, 0, 0, 1, 0 for affine.
            FromMatrix(Matrix.Identity);
        }

        public Point TransformPoint(Point pSource)
        {
            return TransformPoint(pSource, this.p);
        }

        public abstract Point TransformPoint(Point pSource, Vector<double> parameters);

        public override string ToString()
        {
            // build transform string representation
            StringBuilder sb = new StringBuilder();
            sb.Append(this.Type);
            sb.Append(" (");
            foreach (double value in this.p)
            {
                sb.AppendFormat(" {0},", value);
            }
            // This removes the trailing comma after the last value, giving e.g. "Affine ( 1, 0, 0,
            // 0, 1, 0 )" for a reset affine transform; numbers use the current culture, unlike
            // ToXml.
            sb.Remove(sb.Length - 1, 1);
            sb.Append(" )");

            return sb.ToString();
        }

        public void GetGradient(ref Matrix[] gradient)
        {
            GetGradient(Parameters, ref gradient);
        }

        public abstract void GetGradient(Vector<double> parameters, ref Matrix[] gradient);

        public abstract bool Estimate(IList<Point> pointsSource, IList<Point> pointsTarget, ErrorMetric errorMetric, int width, int height);

        /// <summary>
        /// diagonal must already have at least as many entries as there are parameters.
        /// </summary>
        public virtual void GetCovariance(ref Vector<double> diagonal)
        {
            // we need to set all elements of the diagonal to 1
            for (int i = 0; i < this.p.Count; i++)
            {
                diagonal[i] = 1;
            }
        }

        public static Transform FromXml(XmlNode nodeTransform)
        {
            // verify inputs
            Checks.CheckNotNull(nodeTransform, "nodeTransform");
            Checks.CheckEqual(
                nodeTransform.Name,
                Transform.XmlNodeName,
                "nodeTransform.Name",
                Messages.NODE_NAME_NOT_RECONGNIZED);

            // get transform type attribute
            XmlAttribute attribType = nodeTransform.Attributes[XmlAttributeNameType];
            if (attribType == null)
            {
                throw new SharpStitchException(
                    string.Format(
                        Messages.MISSING_DATA_1IN_2,
                        XmlAttributeNameType,
                        XmlNodeName));
            }

            // get transform attribute
            XmlAttribute attribData = nodeTransform.Attributes[XmlAttributeNameParameters];
            if (attribData == null)
            {
                throw new SharpStitchException(
                    string.Format(
                        Messages.MISSING_DATA_1IN_2,
                        XmlAttributeNameParameters,
                        XmlNodeName));
            }

            // verify transform type
            if (!Enum.IsDefined(typeof(TransformType), attribType.Value))
            {
                // Enum.IsDefined with a string matches only exact, case-sensitive member names, so
                // a name differing only in letter case fails here before Enum.Parse is reached.
                throw new SharpStitchException(
                    string.Format(
                        Messages._1_IS_NOT_A_VALID_TRANSFORM_TYPE_VALUE,
                        XmlAttributeNameType,
                        attribType.Value));
            }

            // create appropriate transform
            Transform t = Transform.FromType((TransformType)
                Enum.Parse(typeof(TransformType), attribType.Value));

            // split xml parameters
            String[] parameters = attribData.Value.Split(XmlParametersSeparator);
            // Split keeps empty entries, so an empty attribute or a trailing semicolon yields an
            // item count that fails this check; an Affine node needs exactly six values, such as
            // "1;0;0;0;1;0".
            if (parameters.Length != t.p.Count)
            {
                throw new SharpStitchException(
                    string.Format(
                        Messages._1_MUST_CONTAIN__COORDINATES,
                        XmlAttributeNameParameters,
                        parameters.Length));
            }

            // parse parameters
            double value;
            for (int i = 0;
                i < parameters.Length;
                i++)
            {
                // Invariant culture with NumberStyles.Float accepts a dot as decimal point and
                // exponents, but no thousands separators, matching what ToXml writes.
                if (!double.TryParse(
                    parameters[i],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
                {
                    throw new SharpStitchException(
                        string.Format(
                            Messages._1_IS_NOT_A_VALID_PARAMETER_DELIMITER,
                            parameters[i]));
                }

                // set transform parameter
                t.p[i] = value;
            }

            return t;
        }

        public void ToXml(XmlTextWriter writer)
        {
            // verify input
            Checks.CheckNotNull(writer, "writer");

            // start node
            writer.WriteStartElement(Transform.XmlNodeName);

            // transform type attribute
            writer.WriteAttributeString(
                XmlAttributeNameType,
                this.Type.ToString());

            // transform parameters
            StringBuilder sb = new StringBuilder();
            foreach (double value in this.p)
            {
                // Each value is followed by a separator and the last separator is removed below,
                // so the attribute holds one entry per parameter in the form FromXml expects.
                sb.Append(value.ToString(CultureInfo.InvariantCulture));
                sb.Append(Transform.XmlParametersSeparator);
            }
            sb.Remove(sb.Length - 1, 1);
            writer.WriteAttributeString(
                Transform.XmlAttributeNameParameters,
                sb.ToString());

            // end node
            writer.WriteEndElement();
        }
    }
}
