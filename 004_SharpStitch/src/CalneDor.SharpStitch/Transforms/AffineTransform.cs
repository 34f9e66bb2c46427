/*
 * Represents a 2D affine map as six parameters: the top two rows of a 3×3 homogeneous matrix,
 * stored row by row. The class converts to and from that matrix, maps points, fits the map to
 * point pairs by least squares and gives per-parameter gradients. Parameter storage and the
 * identity reset come from the Transform base, so every property below is a view onto one shared
 * Parameters vector. Estimate overwrites all six entries in place on success and leaves them as
 * they were when it returns false.
 */
using System;
using System.Collections.Generic;

using ComponentOwl.Core;

using MathNet.Numerics.LinearAlgebra;

using CalneDor.Core.Math;

namespace CalneDor.SharpStitch
{
    /// <summary>
    /// Affine transform
    /// </summary>
    public sealed class AffineTransform : Transform
    {
        public override TransformType Type
        {
            get
            {
                return TransformType.Affine;
            }
        }

        /// <summary>
        /// Three non-collinear correspondences fix the six unknowns, since each pair gives one
        /// equation for x and one for y.
        /// </summary>
        public override byte MinimumSupport
        {
            get
            {
                return 3;
            }
        }

        /// <summary>
        /// Parameters[0..5] are A11, A12, Tx, A21, A22, Ty, the same row-major order that ToMatrix,
        /// TransformPoint and GetGradient index by number.
        /// </summary>
        public double A11
        {
            get
            {
                return this.Parameters[0];
            }

            set
            {
                this.Parameters[0] = value;
            }
        }

        public double A12
        {
            get
            {
                return this.Parameters[1];
            }

            set
            {
                this.Parameters[1] = value;
            }
        }

        public double Tx
        {
            get
            {
                return this.Parameters[2];
            }

            set
            {
                this.Parameters[2] = value;
            }
        }

        public double A21
        {
            get
            {
                return this.Parameters[3];
            }

            set
            {
                this.Parameters[3] = value;
            }
        }

        public double A22
        {
            get
            {
                return this.Parameters[4];
            }

            set
            {
                this.Parameters[4] = value;
            }
        }

        public double Ty
        {
            get
            {
                return this.Parameters[5];
            }

            set
            {
                this.Parameters[5] = value;
            }
        }

        public AffineTransform()
            : base(6)
        { }

        /// <summary>
        /// Only the first two rows are read, so a projective bottom row in matrix is dropped and
        /// the result is the affine part of any 3×3 matrix.
        /// </summary>
        public override void FromMatrix(Matrix matrix)
        {
            this.A11 = matrix.M11;
            this.A12 = matrix.M12;
            this.Tx = matrix.M13;

            this.A21 = matrix.M21;
            this.A22 = matrix.M22;
            this.Ty = matrix.M23;
        }

        public override Matrix ToMatrix()
        {
            return new Matrix(
                this.A11, this.A12, this.Tx,
                this.A21, this.A22, this.Ty,
                0, 0, 1);
        }

        public override Point TransformPoint(
            Point pSource,
            Vector<double> parameters)
        {
            // Translation is multiplied by W and W is passed through unchanged, so homogeneous
            // points with W other than 1 map consistently; with A11 = A22 = 1, Tx = 5, Ty = 7, the
            // point (2, 3, 1) becomes (7, 10, 1).
            return new Point(
                (pSource.X * parameters[0]) + (pSource.Y * parameters[1]) + (parameters[2] * pSource.W),
                (pSource.X * parameters[3]) + (pSource.Y * parameters[4]) + (parameters[5] * pSource.W),
                pSource.W);
        }

        public override bool Estimate(IList<Point> pointsSource, IList<Point> pointsTarget, ErrorMetric errorMetric, int width, int height)
        {
            // verify source and target points and respective sizes
            Checks.CheckCollection(pointsSource, "pointsSource");
            Checks.CheckCollection(pointsTarget, "pointsTarget");
            Checks.CheckEqual(pointsSource.Count, pointsTarget.Count, "pointsSource.Count", "pointsTarget.Count");
            Checks.CheckTrue(width > 0, "width > 0");
            Checks.CheckTrue(height > 0, "height > 0");

            // least-squares fit of x' = A11 x + A12 y + Tx and y' = A21 x + A22 y + Ty
            int n = pointsSource.Count;
            // With too few pairs for three unknowns per coordinate, the parameters are left
            // untouched.
            if (n < MinimumSupport)
            {
                return false;
            }

            Matrix<double> design = Matrix<double>.Build.Dense(n, 3);
            Vector<double> targetX = Vector<double>.Build.Dense(n);
            Vector<double> targetY = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++)
            {
                // Dividing through by W first makes the design rows and targets ordinary Cartesian
                // coordinates.
                Point source = pointsSource[i].NormalizeHomogenous();
                Point target = pointsTarget[i].NormalizeHomogenous();
                design[i, 0] = source.X;
                design[i, 1] = source.Y;
                design[i, 2] = 1;
                targetX[i] = target.X;
                targetY[i] = target.Y;
            }

            // collinear source points leave the fit undetermined
            if (design.Rank() < 3)
            {
                return false;
            }

            // One QR factorization of the shared design matrix solves both least-squares systems;
            // sources (0,0), (1,0), (0,1) mapped to (5,7), (6,7), (5,8) give rowX = (1, 0, 5) and
            // rowY = (0, 1, 7).
            var qr = design.QR();
            Vector<double> rowX = qr.Solve(targetX);
            Vector<double> rowY = qr.Solve(targetY);
            this.A11 = rowX[0];
            this.A12 = rowX[1];
            this.Tx = rowX[2];
            this.A21 = rowY[0];
            this.A22 = rowY[1];
            this.Ty = rowY[2];
            return true;
        }

        /// <summary>
        /// The map is linear in its parameters, so the derivative with respect to parameter k is a
        /// unit matrix with a single 1 in that parameter's slot, whatever the parameters argument
        /// holds; gradient needs at least six non-null entries, and every entry is cleared first.
        /// </summary>
        public override void GetGradient(Vector<double> parameters, ref Matrix[] gradient)
        {
            for (int i = 0; i < gradient.Length; i++)
            {
                gradient[i].Clear();
            }

            gradient[0].M11 = 1;
            gradient[1].M12 = 1;
            gradient[2].M13 = 1;
            gradient[3].M21 = 1;
            gradient[4].M22 = 1;
            gradient[5].M23 = 1;
        }
    }
}
