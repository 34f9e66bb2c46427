/*
 * A mutable 3 x 3 value type for homogeneous 2-D transforms. Each arithmetic method returns a new
 * matrix and leaves the receiver unchanged, except Clear, which resets it in place. Equality is
 * exact element comparison, so the all-zero Empty serves as the "no result" marker that Inverse
 * returns for a singular matrix and that IsEmpty tests.
 */
using System;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// A 3 x 3 matrix of homogeneous 2-D transforms, a mutable value (arrays of it are filled in place).
	/// The empty (all zero) matrix stands for "none", as the inverse of a singular matrix.
	/// </summary>
	public struct Matrix : IEquatable<Matrix>
	{
		/// <summary>
		/// Public fields let an array element be changed in place. A copy taken into a local
		/// variable is separate from the array element.
		/// </summary>
		public double M11, M12, M13;
		public double M21, M22, M23;
		public double M31, M32, M33;

		public static readonly Matrix Identity = new Matrix(1, 0, 0, 0, 1, 0, 0, 0, 1);

		public static readonly Matrix Empty = new Matrix();

		public Matrix(double m11, double m12, double m13, double m21, double m22, double m23, double m31, double m32, double m33)
		{
			M11 = m11; M12 = m12; M13 = m13;
			M21 = m21; M22 = m22; M23 = m23;
			M31 = m31; M32 = m32; M33 = m33;
		}

		public bool IsEmpty
		{
			get { return Equals(Empty); }
		}

		public void Clear()
		{
			// Assigning to this overwrites the struct where it is stored, such as an array element
			// the call is made on.
			this = Empty;
		}

		public Matrix Multiply(Matrix m)
		{
			// Row-by-column product this·m. Because the receiver stands on the left, a.Multiply(b)
			// applied to a point applies b first.
			return new Matrix(
				M11 * m.M11 + M12 * m.M21 + M13 * m.M31, M11 * m.M12 + M12 * m.M22 + M13 * m.M32, M11 * m.M13 + M12 * m.M23 + M13 * m.M33,
				M21 * m.M11 + M22 * m.M21 + M23 * m.M31, M21 * m.M12 + M22 * m.M22 + M23 * m.M32, M21 * m.M13 + M22 * m.M23 + M23 * m.M33,
				M31 * m.M11 + M32 * m.M21 + M33 * m.M31, M31 * m.M12 + M32 * m.M22 + M33 * m.M32, M31 * m.M13 + M32 * m.M23 + M33 * m.M33);
		}

		public Matrix Multiply(double factor)
		{
			return new Matrix(M11 * factor, M12 * factor, M13 * factor, M21 * factor, M22 * factor, M23 * factor,
				M31 * factor, M32 * factor, M33 * factor);
		}

		/// <summary>
		/// Transforms the homogeneous point (X, Y, W).
		/// </summary>
		public Point Multiply(Point p)
		{
			return new Point(M11 * p.X + M12 * p.Y + M13 * p.W, M21 * p.X + M22 * p.Y + M23 * p.W, M31 * p.X + M32 * p.Y + M33 * p.W);
		}

		public Matrix Add(Matrix m)
		{
			return new Matrix(M11 + m.M11, M12 + m.M12, M13 + m.M13, M21 + m.M21, M22 + m.M22, M23 + m.M23,
				M31 + m.M31, M32 + m.M32, M33 + m.M33);
		}

		public Matrix Add(double value)
		{
			return new Matrix(M11 + value, M12 + value, M13 + value, M21 + value, M22 + value, M23 + value,
				M31 + value, M32 + value, M33 + value);
		}

		public Matrix Subtract(Matrix m)
		{
			// Subtracts by adding m scaled by -1.
			return Add(m.Multiply(-1d));
		}

		public double Determinant()
		{
			return M11 * (M22 * M33 - M23 * M32) - M12 * (M21 * M33 - M23 * M31) + M13 * (M21 * M32 - M22 * M31);
		}

		/// <summary>
		/// Gets the inverse, or <see cref="Empty"/> when the matrix is singular.
		/// </summary>
		public Matrix Inverse()
		{
			double determinant = Determinant();
			// The cutoff is absolute, so only a determinant within 1e-300 of zero counts as
			// singular.
			if (System.Math.Abs(determinant) < 1e-300)
				return Empty;
			// Adjugate (transposed cofactors) divided by the determinant. For example, diag(2, 4,
			// 1) has cofactors 4, 2 and 8 and determinant 8, giving diag(0.5, 0.25, 1).
			return new Matrix(
				M22 * M33 - M23 * M32, M13 * M32 - M12 * M33, M12 * M23 - M13 * M22,
				M23 * M31 - M21 * M33, M11 * M33 - M13 * M31, M13 * M21 - M11 * M23,
				M21 * M32 - M22 * M31, M12 * M31 - M11 * M32, M11 * M22 - M12 * M21).Multiply(1d / determinant);
		}

		public Matrix Transpose()
		{
			return new Matrix(M11, M21, M31, M12, M22, M32, M13, M23, M33);
		}

		public double Trace()
		{
			return M11 + M22 + M33;
		}

		public bool Equals(Matrix m)
		{
			return M11 == m.M11 && M12 == m.M12 && M13 == m.M13 && M21 == m.M21 && M22 == m.M22 && M23 == m.M23 &&
				M31 == m.M31 && M32 == m.M32 && M33 == m.M33;
		}

		public override bool Equals(object obj)
		{
			return obj is Matrix && Equals((Matrix)obj);
		}

		public override int GetHashCode()
		{
			// Hashes the diagonal and the last column only. This stays consistent with Equals,
			// because equal matrices share these entries.
			return M11.GetHashCode() ^ M22.GetHashCode() ^ M33.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode();
		}

		public override string ToString()
		{
			return string.Format("[{0} {1} {2}; {3} {4} {5}; {6} {7} {8}]", M11, M12, M13, M21, M22, M23, M31, M32, M33);
		}
	}
}
