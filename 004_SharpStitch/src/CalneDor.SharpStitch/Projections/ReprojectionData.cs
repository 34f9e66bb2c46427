/*
 * Bundles a focal length with four caller-supplied matrices, a to-space and a from-space matrix
 * for each of the forward and inverse directions. All values are fixed at construction and only
 * read afterwards.
 */
using ComponentOwl.Core;

namespace CalneDor.SharpStitch
{
    // This class encapsulates the reprojection matrix and its inverse.
    public sealed class ReprojectionData
    {
        private readonly Matrix m_TransformForwardToSpace;
        public Matrix TransformForwardToSpace { get { return m_TransformForwardToSpace; } }

        private readonly Matrix m_TransformForwardFromSpace;
        public Matrix TransformForwardFromSpace { get { return m_TransformForwardFromSpace; } }

        private readonly Matrix m_TransformInverseToSpace;
        public Matrix TransformInverseToSpace { get { return m_TransformInverseToSpace; } }

        private readonly Matrix m_TransformInverseFromSpace;
        public Matrix TransformInverseFromSpace { get { return m_TransformInverseFromSpace; } }

        private readonly double m_FocalLength;
        public double FocalLength { get { return m_FocalLength; } }

        public ReprojectionData(double focalLength,
            Matrix transformForwardToSpace, Matrix transformForwardFromSpace,
            Matrix transformInverseToSpace, Matrix transformInverseFromSpace)
        {
            // The focal length is checked before any field is assigned. The four matrices are
            // stored as passed, with no check on them or on how they relate to each other.
            Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), Resources.InvalidFocalLength);
            m_FocalLength = focalLength;

            m_TransformForwardToSpace = transformForwardToSpace;
            m_TransformForwardFromSpace = transformForwardFromSpace;

            m_TransformInverseToSpace = transformInverseToSpace;
            m_TransformInverseFromSpace = transformInverseFromSpace;
        }
    }
}
