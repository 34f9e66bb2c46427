using System;
using System.Collections.Generic;
using System.Diagnostics;

using ComponentOwl.Core;
using CalneDor.Core.Math;
using CalneDor.SharpStitch;

using MathNet.Numerics.LinearAlgebra.Double;

using Matrix = CalneDor.SharpStitch.Matrix;
using Point = CalneDor.SharpStitch.Point;
using VectorN = MathNet.Numerics.LinearAlgebra.Vector<double>;

/// <summary>
/// Rotation transform represents rotation in axis angle parameterization.
/// </summary>
internal sealed class RotationTransform : Transform
{
	private const double CovarianceDiagonal = 0.038553142;

	#region Implementation of the Transform

	/// <summary>
	/// Gets the transform type.
	/// </summary>
	/// <value>The transform type.</value>
	public override TransformType Type
	{
		get { return TransformType.Rotation; }
	}

	/// <summary>
	/// Minimum number of points required in correspondence to align images.
	/// </summary>
	public override byte MinimumSupport
	{
		// There are three rotation parameters, and each correspondence gives two equations, so two
		// pairs suffice.
		get { return 2; }
	}

	#endregion

	/// <summary>
	/// Gets or sets the x component of the rotation vector.
	/// </summary>
	/// <value>value of the x component of the rotation vector</value>
	public double RotationVectorX
	{
		// Indices 0, 1 and 2 hold x, y and z in the order TransformPoint and GetGradient read
		// them.
		get { return Parameters[0]; }
		set { Parameters[0] = value; }
	}

	/// <summary>
	/// Gets or sets the y component of the rotation vector.
	/// </summary>
	/// <value>value of the y component of the rotation vector</value>
	public double RotationVectorY
	{
		get { return Parameters[1]; }
		set { Parameters[1] = value; }
	}

	/// <summary>
	/// Gets or sets the z component of the rotation vector.
	/// </summary>
	/// <value>value of the z component of the rotation vector</value>
	public double RotationVectorZ
	{
		get { return Parameters[2]; }
		set { Parameters[2] = value; }
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="RotationTransform" /> class.
	/// </summary>
	public RotationTransform()
		: base(3)
	{
	}

	/// <summary>
	/// Initializes a transform from a matrix.
	/// </summary>
	/// <param name="matrix">Instance of rotation matrix.</param>
	public override void FromMatrix(Matrix matrix)
	{
		// FromMatrix also runs during base construction through Reset, before this class's
		// constructor body.
		double x1, y1, z1;
		Rotation.GetRotation3ExponentialVector(matrix, out x1, out y1, out z1);

		RotationVectorX = x1;
		RotationVectorY = y1;
		RotationVectorZ = z1;
	}

	/// <summary>
	/// Generates a transform matrix.
	/// </summary>
	/// <returns>Transform matrix.</returns>
	[DebuggerStepThrough]
	public override Matrix ToMatrix()
	{
		return Rotation.GetRotation3ExponentialMatrix(RotationVectorX, RotationVectorY, RotationVectorZ);
	}

	[DebuggerStepThrough]
	public override Point TransformPoint(Point pSource, VectorN parameters)
	{
		// The matrix is rebuilt from the passed vector on every call, so the solver can evaluate
		// trial parameters without modifying this transform.
		return Rotation.GetRotation3ExponentialMatrix(parameters[0], parameters[1], parameters[2])
			.Multiply(pSource);
	}

	/// <summary>
	/// Estimates the specified transform using a set of point correspondences.
	/// </summary>
	/// <param name="pointsSource">Points on the M plane.</param>
	/// <param name="pointsTarget">Points on the N plane.</param>
	/// <param name="errorMetric">The error metric to be minimized.</param>
	/// <param name="width">The view width.</param>
	/// <param name="height">The view height.</param>
	/// <returns>True on success, false on failure.</returns>
	[DebuggerStepThrough]
	public override bool Estimate(IList<Point> pointsSource, IList<Point> pointsTarget, ErrorMetric errorMetric, int width, int height)
	{
		Checks.CheckCollection(pointsSource, "pointsSource");
		Checks.CheckCollection(pointsTarget, "pointsTarget");
		{
			int n = pointsSource.Count;
			Checks.CheckEqual(n, pointsTarget.Count, "pointsSource", "pointsTarget");

			Checks.CheckTrue(width > 0, "width");
			Checks.CheckTrue(height > 0, "height");

			PointPair[] dyvec = new PointPair[pointsSource.Count];
			for (int i = 0; i < pointsSource.Count; i++)
			{
				dyvec[i] = new PointPair(pointsSource[i], pointsTarget[i]);
			}

			// The current rotation is copied into a new vector as the starting guess. The
			// transform is updated only when the solver reports success, so a failure leaves it
			// unchanged.
			VectorN parameters = new DenseVector(new[] { RotationVectorX, RotationVectorY, RotationVectorZ });

			PointTransformResidualFunction problem = new PointTransformResidualFunction(TransformType.Rotation, errorMetric);

			NonlinearLeastSquaresSolver<PointPair> solver = new NonlinearLeastSquaresSolver<PointPair>();

			if (!solver.Estimate(problem, dyvec, EstimationMode.Jacobian, ref parameters))
			{
				return false;
			}
			else
			{
				RotationVectorX = parameters[0];
				RotationVectorY = parameters[1];
				RotationVectorZ = parameters[2];

				return true;
			}
		}
	}

	[DebuggerStepThrough]
	public override void GetGradient(VectorN parameters, ref Matrix[] gradient)
	{
		double a = parameters[0];
		double b = parameters[1];
		double c = parameters[2];

		// Unlike the linear transforms, these derivatives depend on the parameters. The first
		// three array slots are replaced with new matrices, so gradient needs length 3 and its
		// previous contents are discarded.
		gradient[0] = Rotation.GetRotation3ExponentialMatrixD1(a, b, c);
		gradient[1] = Rotation.GetRotation3ExponentialMatrixD2(a, b, c);
		gradient[2] = Rotation.GetRotation3ExponentialMatrixD3(a, b, c);
	}

	[DebuggerStepThrough]
	public override void GetCovariance(ref VectorN diagonal)
	{
		// Every component gets the same fixed prior variance in place of the base class default of
		// 1.
		diagonal[0] = CovarianceDiagonal;
		diagonal[1] = CovarianceDiagonal;
		diagonal[2] = CovarianceDiagonal;
	}
}
