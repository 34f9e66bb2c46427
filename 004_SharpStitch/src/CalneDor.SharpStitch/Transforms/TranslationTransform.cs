namespace CalneDor.SharpStitch
{
	using System;
	using System.Collections.Generic;

	using ComponentOwl.Core;
	using DebuggerStepThroughAttribute = System.Diagnostics.DebuggerStepThroughAttribute;
	using MathNet.Numerics.LinearAlgebra.Double;
	using VectorN = MathNet.Numerics.LinearAlgebra.Vector<double>;

	/// <summary>
	/// Represents the translation in x and y direction.
	/// </summary>
	public sealed class TranslationTransform : Transform
	{
		#region Implementation of the Transform

		/// <summary>
		/// Gets the transform type.
		/// </summary>
		/// <value>The transform type.</value>
		public override TransformType Type
		{
			// Fixed for this class; the value picks the translation model wherever a transform is
			// chosen by type.
			get { return TransformType.Translation; }
		}

		/// <summary>
		/// Minimum number of points required in correspondence to align images.
		/// </summary>
		public override byte MinimumSupport
		{
			// One correspondence fixes both unknowns, because each pair of points gives one x and
			// one y offset.
			get { return 1; }
		}

		#endregion

		/// <summary>
		/// Gets or sets the translation in x direction in pixels.
		/// </summary>
		/// <value>Translation in x direction in pixels.</value>
		public double Tx
		{
			// Tx and Ty are views over Parameters[0] and Parameters[1], so they always match the
			// parameter vector.
			get { return Parameters[0]; }
			set { Parameters[0] = value; }
		}

		/// <summary>
		/// Gets or sets the translation in y direction in pixels.
		/// </summary>
		/// <value>Translation in y direction in pixels.</value>
		public double Ty
		{
			get { return Parameters[1]; }
			set { Parameters[1] = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TranslationTransform"/> class.
		/// </summary>
		public TranslationTransform()
			: 
			base
			(2)
		{
		}

		/// <summary>
		/// Initializes a transform from a matrix.
		/// </summary>
		/// <param name="matrix">Instance of transform matrix.</param>
		public override void FromMatrix(Matrix matrix)
		{
			// Only the third column is read; every other entry of the matrix is ignored.
			Tx = matrix.M13;
			Ty = matrix.M23;
		}

		/// <summary>
		/// Generates a transform matrix.
		/// </summary>
		/// <returns>Transform matrix.</returns>
		[DebuggerStepThrough]
		public override Matrix ToMatrix()
		{
			// Translation sits in the third column of a 3x3 homogeneous matrix, which FromMatrix
			// reads back.
			return new Matrix(1, 0, Tx, 0, 1, Ty, 0, 0, 1);
		}

		[DebuggerStepThrough]
		public override Point TransformPoint(Point pSource, VectorN parameters)
		{
			// The offset is scaled by W so homogeneous points move correctly: with W = 2, X = 2
			// and tx = 3, X becomes 8, which is 4 after dividing by W.
			return new Point(
				pSource.X + parameters[0] * pSource.W,
				pSource.Y + parameters[1] * pSource.W,
				pSource.W);
		}

		/// <summary>
		/// Simple estimation function for translation parameters of transform.
		/// </summary>
		/// <param name="pointsSource">Coordinates on the source.</param>
		/// <param name="pointsTarget">Coordinates on target.</param>
		/// <param name="errorMetric">The error metric (not used).</param>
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

				// Width and height are only validated and not used in the estimate.
				Checks.CheckTrue(width > 0, "width");
				Checks.CheckTrue(height > 0, "height");

				double tx = 0, ty = 0;
				for (int i = 0; i < n; i++)
				{
					Point pSource = pointsSource[i];
					Point pTarget = pointsTarget[i];

					// X and Y are used as stored, without dividing by W. Example: sources (0,0)
					// and (2,2) with targets (3,1) and (5,3) give Tx = 3 and Ty = 1.
					tx += pTarget.X - pSource.X;
					ty += pTarget.Y - pSource.Y;
				}

				Tx = tx / n;
				Ty = ty / n;
				return true;
			}
		}

		[DebuggerStepThrough]
		public override void GetGradient(VectorN parameters, ref Matrix[] gradient)
		{
			// The matrices are cleared first because they come in through the caller's array and
			// may still hold values from an earlier call.
			gradient[0].Clear();
			gradient[1].Clear();
			
			// d/dTx of ToMatrix is a matrix with a single 1 at M13, and d/dTy has it at M23. The
			// array must hold at least two matrices.
			gradient[0].M13 = 1;
			gradient[1].M23 = 1;
		}
	}
}
