/*
 * Keeps a view rotation as three angles that Checks.CheckDouble validates, and builds its matrix
 * and inverse through EulerRotation. The static helpers pass their arguments straight to
 * EulerRotation or ExponentialRotation and use no instance state. Parse and ToString form a text
 * round trip, and equality compares the three angles exactly.
 */
using System;
using System.Globalization;

namespace CalneDor.SharpStitch
{
	/// <summary>
	/// A rotation of the view by Euler angles (yaw, pitch, roll, in radians), and the rotation-matrix
	/// helpers of the stitcher: the Euler ones are <see cref="EulerRotation"/>'s and the exponential-map
	/// ones <see cref="ExponentialRotation"/>'s.
	/// </summary>
	public class Rotation : IEquatable<Rotation>
	{
		/// <summary>
		/// Any other rotation with all three angles zero compares equal to this one under == and
		/// Equals.
		/// </summary>
		public static readonly Rotation Empty = new Rotation(0, 0, 0);

		private readonly double yaw;
		private readonly double pitch;
		private readonly double roll;

		public double Yaw
		{
			get { return yaw; }
		}

		public double Pitch
		{
			get { return pitch; }
		}

		public double Roll
		{
			get { return roll; }
		}

		/// <summary>
		/// Leaves all three angles at zero and skips the checks, for subclasses; those can override
		/// the two virtual matrix methods to supply their own matrices.
		/// </summary>
		protected Rotation()
		{
		}

		public Rotation(double yaw, double pitch, double roll)
		{
			Checks.CheckDouble(yaw, "yaw");
			Checks.CheckDouble(pitch, "pitch");
			Checks.CheckDouble(roll, "roll");
			this.yaw = yaw;
			this.pitch = pitch;
			this.roll = roll;
		}

		public virtual Matrix GetRotationMatrix()
		{
			return GetRotation3EulerMatrix(yaw, pitch, roll);
		}

		public virtual Matrix GetRotationMatrixInverse()
		{
			return GetRotation3EulerMatrixInverse(yaw, pitch, roll);
		}

		#region Rotation matrices

		public static Matrix GetRotation3EulerMatrix(double yaw, double pitch, double roll)
		{
			return EulerRotation.GetRotationMatrix(yaw, pitch, roll);
		}

		public static Matrix GetRotation3EulerMatrixInverse(double yaw, double pitch, double roll)
		{
			return EulerRotation.GetRotationMatrixInverse(yaw, pitch, roll);
		}

		public static Matrix GetRotation3ExponentialMatrix(double r1, double r2, double r3)
		{
			return ExponentialRotation.GetRotationMatrix(r1, r2, r3);
		}

		public static Matrix GetRotation3ExponentialMatrixD1(double r1, double r2, double r3)
		{
			return ExponentialRotation.GetRotationMatrixD1(r1, r2, r3);
		}

		public static Matrix GetRotation3ExponentialMatrixD2(double r1, double r2, double r3)
		{
			return ExponentialRotation.GetRotationMatrixD2(r1, r2, r3);
		}

		public static Matrix GetRotation3ExponentialMatrixD3(double r1, double r2, double r3)
		{
			return ExponentialRotation.GetRotationMatrixD3(r1, r2, r3);
		}

		public static void GetRotation3ExponentialVector(Matrix rotation, out double r1, out double r2, out double r3)
		{
			ExponentialRotation.GetRotationVector(rotation, out r1, out r2, out r3);
		}

		#endregion

		#region Text and equality

		/// <summary>
		/// Reads the text of <see cref="ToString"/>.
		/// </summary>
		/// <exception cref="FormatException">The text is not three angles separated by semicolons.</exception>
		public static Rotation Parse(string text)
		{
			Checks.CheckNotNull(text, "text");
			// Split keeps empty entries, so "1;;2" passes the count check and then double.Parse
			// throws FormatException on the empty part, while "1;2" and "1;2;3;4" fail the count
			// check.
			string[] parts = text.Split(';');
			if (parts.Length != 3)
				throw new FormatException(string.Format("'{0}' is not a rotation (yaw;pitch;roll).", text));
			return new Rotation(double.Parse(parts[0], CultureInfo.InvariantCulture),
				double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
		}

		public override string ToString()
		{
			// The r format writes each double in its round-trip form with '.' as the decimal
			// point, matching what Parse reads. For example, yaw 0.1, pitch 0 and roll 1.5 give
			// "0.1;0;1.5".
			return string.Format(CultureInfo.InvariantCulture, "{0:r};{1:r};{2:r}", Yaw, Pitch, Roll);
		}

		public bool Equals(Rotation rotation)
		{
			// The comparison is exact, with no tolerance, so angles that differ only in the last
			// bit make the rotations unequal.
			return !ReferenceEquals(rotation, null) && Yaw == rotation.Yaw && Pitch == rotation.Pitch && Roll == rotation.Roll;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Rotation);
		}

		public override int GetHashCode()
		{
			// XOR is consistent with Equals but ignores order, so permuted angles such as (1,2,3)
			// and (3,2,1) get the same hash.
			return Yaw.GetHashCode() ^ Pitch.GetHashCode() ^ Roll.GetHashCode();
		}

		public static bool operator ==(Rotation rotationA, Rotation rotationB)
		{
			// Two nulls are equal and a null never equals a rotation; otherwise Equals compares
			// the angles.
			return ReferenceEquals(rotationA, null) ? ReferenceEquals(rotationB, null) : rotationA.Equals(rotationB);
		}

		public static bool operator !=(Rotation rotationA, Rotation rotationB)
		{
			return !(rotationA == rotationB);
		}

		#endregion
	}
}
