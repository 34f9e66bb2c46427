/*
 * Represents a planar homography as nine parameters, the full 3×3 matrix row by row, and estimates
 * it from point correspondences with the normalized direct linear transform. Estimate first builds
 * centroid-and-scale normalizing affine transforms for both point sets and solves the stacked
 * linear system by SVD. It then undoes the normalization and rejects the result unless
 * CheckCorners finds that the image rectangle stays a non-folded quadrilateral under both the
 * homography and its inverse. Unless the Fast metric is requested, the linear estimate then seeds
 * a nonlinear least-squares refinement over the same Parameters vector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ComponentOwl.Core;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Double.Factorization;

using CalneDor.Core.Math;

namespace CalneDor.SharpStitch
{
    /// <summary>
    /// Projective transform
    /// </summary>
    public sealed class ProjectiveTransform : Transform
    {
        #region Private constants

        // margin at the ends of the diagonals within which their crossing is not considered valid
        private const double MIN_ANGLE_POLYGON = 0.01;

        #endregion

        public override TransformType Type
        {
            get
            {
                return TransformType.Projective;
            }
        }

        /// <summary>
        /// Each correspondence gives two independent equations, and a homography has eight degrees
        /// of freedom up to scale, so four pairs in general position are the minimum.
        /// </summary>
        public override byte MinimumSupport
        {
            get
            {
                return 4;
            }
        }

        #region H Matrix Coefficients

        /// <summary>
        /// Parameters[0..8] hold H11..H33 row by row; TransformPoint, GetGradient and the row
        /// layout of Estimate's linear system all use this order.
        /// </summary>
        public double H11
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

        public double H12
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

        public double H13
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

        public double H21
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

        public double H22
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

        public double H23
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

        public double H31
        {
            get
            {
                return this.Parameters[6];
            }

            set
            {
                this.Parameters[6] = value;
            }
        }

        public double H32
        {
            get
            {
                return this.Parameters[7];
            }

            set
            {
                this.Parameters[7] = value;
            }
        }

        public double H33
        {
            get
            {
                return this.Parameters[8];
            }

            set
            {
                this.Parameters[8] = value;
            }
        }

        #endregion

        public ProjectiveTransform()
            : base(9)
        { }

        public override void FromMatrix(Matrix matrix)
        {
            this.H11 = matrix.M11;
            this.H12 = matrix.M12;
            this.H13 = matrix.M13;

            this.H21 = matrix.M21;
            this.H22 = matrix.M22;
            this.H23 = matrix.M23;

            this.H31 = matrix.M31;
            this.H32 = matrix.M32;
            this.H33 = matrix.M33;
        }

        public override Matrix ToMatrix()
        {
            return new Matrix(
                this.H11, this.H12, this.H13,
                this.H21, this.H22, this.H23,
                this.H31, this.H32, this.H33);
        }

        public override Point TransformPoint(
            Point pSource,
            Vector<double> parameters)
        {
            // Unlike the affine map, the third row is applied too, so the resulting W generally
            // differs from 1 and must be divided out; with identity entries except H31 = 0.5, the
            // point (2, 0, 1) becomes (2, 0, 2), i.e. Cartesian (1, 0).
            return new Point(
                (pSource.X * parameters[0]) + (pSource.Y * parameters[1]) + (parameters[2] * pSource.W),
                (pSource.X * parameters[3]) + (pSource.Y * parameters[4]) + (parameters[5] * pSource.W),
                (pSource.X * parameters[6]) + (pSource.Y * parameters[7]) + (parameters[8] * pSource.W));
        }

        #region Coordinate Normalization

        public static bool GetNormalizingTransform(
            IList<Point> points,
            out AffineTransform transform,
            out AffineTransform transformInverse)
        {
            // mean_x and mean_y end up holding the negated centroid, so adding them recentres a
            // point on the origin; an empty list leaves distance at zero, so the check below
            // returns false before the resulting NaN means are used.
            int n = points.Count;
            double mean_x = 0;
            double mean_y = 0;
            foreach (Point p in points)
            {
                mean_x += p.X;
                mean_y += p.Y;
            }
            mean_x = -mean_x / n;
            mean_y = -mean_y / n;

            double distance = 0;
            foreach (Point p in points)
            {
                double x = p.X + mean_x;
                double y = p.Y + mean_y;
                distance += (x * x) + (y * y);
            }
            // Zero spread (all points identical, or no points) allows no scale, so both out values
            // are null and the caller must check the result.
            if (Math.Abs(distance) < Precision.DoublePrecision)
            {
                transform = null;
                transformInverse = null;
                return false;
            }
            // The scale s = sqrt(n·√2 / Σd²) makes the mean squared distance from the centroid
            // equal √2 after scaling; points (0,0) and (2,0) give centroid (1,0), Σd² = 2 and n =
            // 2, so s = 2^(1/4) ≈ 1.189.
            distance = Math.Sqrt(n * Math.Sqrt(2) / distance);

            transform = new AffineTransform();
            transform.A11 = distance;
            transform.A12 = 0;
            transform.A21 = 0;
            transform.A22 = distance;
            // Translation is the negated centroid times the scale, so x' = s·(x − mean).
            transform.Tx = mean_x * distance;
            transform.Ty = mean_y * distance;

            // The inverse computes x = x'/s + mean; because mean_x stores the negated centroid,
            // negating it again here restores the positive mean.
            transformInverse = new AffineTransform();
            transformInverse.A11 = 1 / distance;
            transformInverse.A12 = 0;
            transformInverse.A21 = 0;
            transformInverse.A22 = 1 / distance;
            transformInverse.Tx = -mean_x;
            transformInverse.Ty = -mean_y;

            return true;
        }

        #endregion

        public override bool Estimate(
            IList<Point> pointsSource,
            IList<Point> pointsTarget,
            ErrorMetric errorMetric,
            int width,
            int height)
        {
            // verify source and target points and respective sizes
            Checks.CheckCollection(pointsSource, "pointsSource");
            Checks.CheckCollection(pointsTarget, "pointsTarget");
            Checks.CheckEqual(pointsSource.Count, pointsTarget.Count, "pointsSource.Count", "pointsTarget.Count");
            Checks.CheckTrue(width > 0, "width > 0");
            Checks.CheckTrue(height > 0, "height > 0");

            // normalize coordinates
            //  - translate along x and y so origin is the centroid of corresponding points
            //  - scale x and y so average distance from corresponding points is sqrt(2)
            AffineTransform tNorm, tNormInv, tNormTarget, tNormTargetInv;
            // The non-short-circuit & always runs both calls, which keeps every out variable
            // definitely assigned for the code below; either point set having zero spread fails
            // the whole estimate.
            bool normTransform =
                ProjectiveTransform.GetNormalizingTransform(pointsSource, out tNorm, out tNormInv) &
                ProjectiveTransform.GetNormalizingTransform(pointsTarget, out tNormTarget, out tNormTargetInv);
            if (!normTransform)
            {
                return false;
            }

            // build matrix equation A*H = 0 using normalized points
            // use MathNet svd solver to find the least squares solution
            #region Homography Matrix Estimation

            int pointsCount = pointsSource.Count << 1;
            // Two rows per correspondence give a 2n×9 matrix; rows j and j+1 are the cross-product
            // constraints target × (H·source) = 0 on the normalized homogeneous points, with H
            // flattened row by row to match Parameters.
            DenseMatrix a = new DenseMatrix(pointsCount, 9);

            int i, j;
            for (i = 0, j = 0;
                i < pointsSource.Count;
                i++)
            {
                Point ps = tNorm.TransformPoint(pointsSource[i]);
                Point pt = tNormTarget.TransformPoint(pointsTarget[i]);

                a[j, 0] = 0;
                a[j, 1] = 0;
                a[j, 2] = 0;
                a[j, 3] = -pt.W * ps.X;
                a[j, 4] = -pt.W * ps.Y;
                a[j, 5] = -pt.W * ps.W;
                a[j, 6] = pt.Y * ps.X;
                a[j, 7] = pt.Y * ps.Y;
                a[j, 8] = pt.Y * ps.W;

                j++;

                a[j, 0] = pt.W * ps.X;
                a[j, 1] = pt.W * ps.Y;
                a[j, 2] = pt.W * ps.W;
                a[j, 3] = 0;
                a[j, 4] = 0;
                a[j, 5] = 0;
                a[j, 6] = -pt.X * ps.X;
                a[j, 7] = -pt.X * ps.Y;
                a[j, 8] = -pt.X * ps.W;

                j++;
            }

            // Rank below eight means the null space is not one-dimensional, for example with fewer
            // than four pairs (at most six rows) or too many collinear points, so no unique
            // homography exists.
            var svd = a.Svd(true);
            if (svd.Rank < 8)
            {
                return false;
            }
            Matrix<double> vt = svd.VT;

            // The last row of VT is the right singular vector for the smallest singular value, the
            // unit-norm least-squares solution of A·h = 0, reshaped row by row into the normalized
            // homography.
            Matrix hNorm = new Matrix(
                vt[8, 0], vt[8, 1], vt[8, 2],
                vt[8, 3], vt[8, 4], vt[8, 5],
                vt[8, 6], vt[8, 7], vt[8, 8]);

            // get homography from normalized homography
            Matrix m = tNormTargetInv.ToMatrix().Multiply(hNorm.Multiply(tNorm.ToMatrix()));
            // The product combines the source normalization, hNorm and the inverse target
            // normalization, so the stored homography acts on original coordinates; its overall
            // scale is arbitrary, since the SVD fixes only the norm of hNorm.
            this.FromMatrix(m);

            // verify if corners are in proper places, i.e., if edges dont cross
            if (!CheckCorners(width, height))
            {
                return false;
            }
            #endregion

            // refine unless the fast method is requested
            if (errorMetric != ErrorMetric.Fast)
            {
                #region Nonlinear Least Squares Refinement

                // The pairs keep the original, unnormalized coordinates, the same space the stored
                // homography now works in.
                int count = pointsSource.Count;
                PointPair[] pairs = new PointPair[count];
                for (int i1 = 0;
                    i1 < count;
                    i1++)
                {
                    pairs[i1] = new PointPair(pointsSource[i1], pointsTarget[i1]);
                }

                // vp is the very vector object this transform holds, not a copy, and is handed to
                // the solver by reference as its starting point.
                Vector<double> vp = this.Parameters;
                PointTransformResidualFunction error = new PointTransformResidualFunction(
                    TransformType.Projective,
                    errorMetric);
                NonlinearLeastSquaresSolver<PointPair> lm = new NonlinearLeastSquaresSolver<PointPair>();
                lm.Estimate(error, pairs, EstimationMode.Jacobian, ref vp);

                #endregion
            }

            return true;
        }

        #region Check Transform Result

        /// <summary>
        /// Tests the two diagonals of a transformed rectangle: pa1–pa2 joins the first and fourth
        /// corners and pb1–pb2 the second and third, matching how CheckCorners passes q1..q4. The
        /// sign test keeps the source rectangle's orientation, with the first diagonal increasing
        /// in x and y and the second decreasing in x while increasing in y, so mirrored or strongly
        /// rotated results fail.
        /// </summary>
        private static bool Intersect(
            Point pa1,
            Point pb1,
            Point pb2,
            Point pa2)
        {
            // segments pa1-pa2 and pb1-pb2 must cross strictly inside both of them
            double lax1 = pa2.X - pa1.X;
            double lay1 = pa2.Y - pa1.Y;
            double lbx1 = pb2.X - pb1.X;
            double lby1 = pb2.Y - pb1.Y;
            if ((lax1 <= 0) || (lay1 <= 0) || (lbx1 >= 0) || (lby1 <= 0))
            {
                return false;
            }

            // lq is the negated cross product of the two direction vectors; after the sign test it
            // is always negative, and near zero only when the diagonals are almost parallel.
            double lq = lay1 * lbx1 - lax1 * lby1;
            if (Math.Abs(lq) < Precision.DoublePrecision)
            {
                return false;
            }

            // ls is the fraction along pa1→pa2 where the lines meet, and lt below is the fraction
            // along pb1→pb2; both must lie in (0.01, 0.99). For the identity on a 100×100
            // rectangle, corners (±50, ±50) give lq = −20000 and ls = lt = 0.5.
            double ls = ((pa1.X - pb1.X) * lby1 - (pa1.Y - pb1.Y) * lbx1) / lq;
            if (ls <= MIN_ANGLE_POLYGON || ls >= 1 - MIN_ANGLE_POLYGON)
            {
                return false;
            }

            double lt = ((pb1.Y - pa1.Y) * lax1 - (pb1.X - pa1.X) * lay1) / lq;
            if (lt <= MIN_ANGLE_POLYGON || lt >= 1 - MIN_ANGLE_POLYGON)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Corners lie on a width×height rectangle centred on the origin, and each is divided
        /// through by W before the diagonal test; a homography whose inverse cannot be computed
        /// also fails.
        /// </summary>
        private bool CheckCorners(int width, int height)
        {
            // the transform is only considered good if the transformed image
            // rectangle is still a proper quadrilateral, i.e. its diagonals cross
            // inside it. The same is required for the inverse transform.
            double halfWidth = width / 2.0;
            double halfHeight = height / 2.0;

            double minx = -halfWidth;
            double miny = -halfHeight;
            double maxx = halfWidth;
            double maxy = halfHeight;

            // compute corners of the image rectangle
            Point p1 = new Point(minx, miny, 1);
            Point p2 = new Point(maxx, miny, 1);
            Point p3 = new Point(minx, maxy, 1);
            Point p4 = new Point(maxx, maxy, 1);

            // tranform and normalize points
            Point q1 = this
                .TransformPoint(p1)
                .NormalizeHomogenous();
            Point q2 = this
                .TransformPoint(p2)
                .NormalizeHomogenous();
            Point q3 = this
                .TransformPoint(p3)
                .NormalizeHomogenous();
            Point q4 = this
                .TransformPoint(p4)
                .NormalizeHomogenous();

            // check direct quadrilaterals
            if (!Intersect(q1, q2, q3, q4))
            {
                return false;
            }

            // check inverse quadrilaterals
            Transform tinv = this.GetInverse();
            if (tinv == null)
            {
                return false;
            }

            // tranform and normalize points
            q1 = tinv
                .TransformPoint(p1)
                .NormalizeHomogenous();
            q2 = tinv
                .TransformPoint(p2)
                .NormalizeHomogenous();
            q3 = tinv
                .TransformPoint(p3)
                .NormalizeHomogenous();
            q4 = tinv
                .TransformPoint(p4)
                .NormalizeHomogenous();
            if (!Intersect(q1, q2, q3, q4))
            {
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Each of the nine gradient matrices becomes a unit matrix at its parameter's position,
        /// whatever the parameters argument holds; gradient needs at least nine non-null entries.
        /// </summary>
        public override void GetGradient(Vector<double> parameters, ref Matrix[] gradient)
        {
            foreach (Matrix g in gradient)
            {
                g.Clear();
            }

            gradient[0].M11 = 1;
            gradient[1].M12 = 1;
            gradient[2].M13 = 1;

            gradient[3].M21 = 1;
            gradient[4].M22 = 1;
            gradient[5].M23 = 1;

            gradient[6].M31 = 1;
            gradient[7].M32 = 1;
            gradient[8].M33 = 1;
        }
    }
}
