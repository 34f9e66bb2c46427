/*
 * Stores three doubles used both as a homogeneous 2D point (X and Y over W) and as a 3D vector,
 * with exact component-wise equality.
 */
using System;

namespace CalneDor.SharpStitch
{
	public struct Point : IEquatable<Point>
	{
		public double X;
		public double Y;
		public double W;

		public Point(double X, double Y, double W)
		{
			this.X = X;
			this.Y = Y;
			this.W = W;
		}

		public static readonly Point Empty = new Point(0, 0, 0);

		public bool IsEmpty
		{
			get
			{
				return ((IEquatable<Point>)this).Equals(Point.Empty);
			}
		}

		public static bool operator ==(Point pointA, Point pointB)
		{
			return ((IEquatable<Point>)pointA).Equals(pointB);
		}

		public static bool operator !=(Point pointA, Point pointB)
		{
			return !((IEquatable<Point>)pointA).Equals(pointB);
		}

		public Point Add(Point p)
		{
			return new Point(this.X + p.X, this.Y + p.Y, this.W + p.W);
		}

		public Point NormalizeHomogenous()
		{
			// Divides by W and sets W to 1; for example, (4, 6, 2) becomes (2, 3, 1). A W of zero
			// gives infinite or NaN components.
			return new Point(this.X / this.W, this.Y / this.W, 1);
		}

		public Point NormalizeVector()
		{
			// Scales to unit length; for example, (3, 0, 4) becomes (0.6, 0, 0.8). The zero vector
			// gives NaN components.
			double l = 1.0 / Math.Sqrt((this.X * this.X) + (this.Y * this.Y) + (this.W * this.W));
			return new Point(this.X * l, this.Y * l, this.W * l);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Point))
			{
				return false;
			}

			return ((IEquatable<Point>)this).Equals((Point)obj);
		}

		public override int GetHashCode()
		{
			// Hashes the same three components that Equals compares, so equal points hash equally.
			return this.X.GetHashCode() ^ this.Y.GetHashCode() ^ this.W.GetHashCode();
		}

		#region IEquatable<Point> methods

		bool IEquatable<Point>.Equals(Point other)
		{
			return this.X == other.X && this.Y == other.Y && this.W == other.W;
		}

		#endregion
	}
}
