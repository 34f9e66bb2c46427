/*
 * Abstract base for the six projection kinds, each a singleton chosen by FromType, plus shared
 * helpers that convert between unit vectors and spherical angles. Subclasses supply the forward
 * (space to canvas) and inverse (canvas to space) point mappings, and field-of-view limits derived
 * from a deformation factor in [2, 12]. BuildReprojection composes the matrices that
 * ReprojectForward and ReprojectInverse wrap around those mappings. Reprojecting a point is
 * therefore matrix, projection, matrix, then homogeneous normalization.
 */
using System;
using System.Drawing;
using ComponentOwl.Core;

namespace CalneDor.SharpStitch
{
	public abstract class Projection
	{
		public const double MinimumDeformationFactor = 2.0;
		public const double MaximumDeformationFactor = 12.0;

		public const double DefaultDeformationFactor = 4.0;

		public abstract ProjectionType Type
		{
			get;
		}

		public abstract Point ProjectPointForward(Point pSpace, double focalLength);

		public abstract Point ProjectPointInverse(Point pCanvas, double focalLength);

		public abstract Size GetMaximumCanvasSize(double focalLength, double deformationFactor);

		public abstract FieldOfView GetMaximumFov(double deformationFactor);

		public static Projection FromType(ProjectionType type)
		{
			switch (type)
			{
				case ProjectionType.Planar:
				{
					return PlanarProjection.Instance;
				}

				case ProjectionType.CylindricalHorizontal:
				{
					return CylindricalHorizontalProjection.Instance;
				}

				case ProjectionType.CylindricalVertical:
				{
					return CylindricalVerticalProjection.Instance;
				}

				case ProjectionType.Spherical:
				{
					return SphericalProjection.Instance;
				}

				case ProjectionType.Mercator:
				{
					return MercatorProjection.Instance;
				}

				case ProjectionType.Stereographic:
				{
					return StereographicProjection.Instance;
				}
			}

			// Any value outside the six handled cases reaches this line and throws.
			throw new ApplicationException(string.Format("Invalid projection.", type));
		}

		public static Point FromSphericalCoordinates(double phi, double theta)
		{
			// Returns the unit vector for azimuth phi around the Y axis and elevation theta. For
			// example, phi = π/2, theta = 0 gives (1, 0, 0), and phi = 0, theta = 0 gives (0, 0,
			// 1).
			return new Point() { X = Math.Sin(phi) * Math.Cos(theta), Y = Math.Sin(theta), W = Math.Cos(phi) * Math.Cos(theta) };
		}

		public static void ToSphericalCoordinates(Point pSpace, out double phi, out double theta)
		{
			// Normalizing first keeps Asin within its [-1, 1] domain. phi is measured from the W
			// axis toward X, which makes this the inverse of FromSphericalCoordinates for unit
			// vectors.
			pSpace = pSpace.NormalizeVector();
			phi = Math.Atan2(pSpace.X, pSpace.W);
			theta = Math.Asin(pSpace.Y);
		}

		public static bool IsValidDeformationFactor(double deformationFactor)
		{
			// Non-finite values are rejected before the inclusive range check; for example, 2 and
			// 12 pass, while 1.99 and 12.5 fail.
			if(double.IsInfinity(deformationFactor) || double.IsNaN(deformationFactor))
			{
				return false;
			}


			return deformationFactor >= Projection.MinimumDeformationFactor && deformationFactor <= Projection.MaximumDeformationFactor;
		}

		internal static ReprojectionData BuildReprojection(double focalLength, Transform transform, Transform transformInverse, Transform transformRotationInverse, Rotation rotation)
		{
			Checks.CheckTrue(FieldOfView.IsValidFocalLength(focalLength), "focalLength");
			Checks.CheckNotNull(transform, "transform");
			Checks.CheckNotNull(transformInverse, "transformInverse");
			Checks.CheckNotNull(transformRotationInverse, "transformRotationInverse");

			// First chain: the focal-length inverse step applied to transform, then the
			// rotation-inverse transform, then the Euler rotation. Each new matrix is the receiver
			// of Multiply, with the accumulated result as its argument.
			Matrix matrixTransform = transform.ToMatrix();
			matrixTransform = FieldOfView.MultiplyLeftInverse(matrixTransform, focalLength);

			Matrix matrixTransformRotation = transformRotationInverse.ToMatrix();
			matrixTransform = matrixTransformRotation.Multiply(matrixTransform);
			matrixTransformRotation = Rotation.GetRotation3EulerMatrix(rotation.Yaw, rotation.Pitch, rotation.Roll);
			matrixTransform = matrixTransformRotation.Multiply(matrixTransform);

			Matrix matrixTransformInverse = transformInverse.GetInverse().ToMatrix();

			// The second chain mirrors the first in reverse order: the inverse Euler rotation, the
			// inverse of transformRotationInverse, the focal-length forward step, and finally the
			// inverse of transform.
			Matrix matrixTransformForward = transformInverse.ToMatrix();
			Matrix matrixTransformRotationInverse = Rotation.GetRotation3EulerMatrixInverse(rotation.Yaw, rotation.Pitch, rotation.Roll);
			matrixTransformRotation = transformRotationInverse.GetInverse().ToMatrix();
			matrixTransformRotationInverse = matrixTransformRotation.Multiply(matrixTransformRotationInverse);
			matrixTransformRotationInverse = FieldOfView.MultiplyLeftForward(matrixTransformRotationInverse, focalLength);

			matrixTransformRotation = transform.GetInverse().ToMatrix();
			matrixTransformRotationInverse = matrixTransformRotation.Multiply(matrixTransformRotationInverse);

			return new ReprojectionData(focalLength, matrixTransform, matrixTransformInverse, matrixTransformForward, matrixTransformRotationInverse);
		}

		internal Point ReprojectForward(Point pCanvas, ReprojectionData reprojectionData)
		{
			// The canvas point is mapped into space, projected, and mapped back, then divided by W
			// so the result has W = 1.
			Point result = reprojectionData.TransformForwardToSpace.Multiply(pCanvas);
			result = this.ProjectPointForward(result, reprojectionData.FocalLength);
			result = reprojectionData.TransformForwardFromSpace.Multiply(result);

			return result.NormalizeHomogenous();
		}

		internal Point ReprojectInverse(Point pSpace, ReprojectionData reprojectionData)
		{
			// Mirrors ReprojectForward, using the inverse-side matrices and ProjectPointInverse.
			Point result = reprojectionData.TransformInverseToSpace.Multiply(pSpace);
			result = this.ProjectPointInverse(result, reprojectionData.FocalLength);
			result = reprojectionData.TransformInverseFromSpace.Multiply(result);

			return result.NormalizeHomogenous();
		}

		protected Projection()
		{
		}
	}
}
