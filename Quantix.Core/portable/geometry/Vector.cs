using System;

namespace com.ixberel.portable.geometry
{
	/// <summary>
	/// A displacement on the flat metre grid: X is easting, Y is northing.
	/// </summary>
	public struct Vector
	{
		public Vector(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }

		public double Y { get; set; }

		/// <summary>
		/// Scales this vector to length 1 in place; a zero vector becomes NaN.
		/// </summary>
		public void Normalize()
		{
			var length = Math.Sqrt(X * X + Y * Y);
			X /= length;
			Y /= length;
		}

		public static Vector operator +(Vector a, Vector b)
		{
			return new Vector(a.X + b.X, a.Y + b.Y);
		}

		public static Vector operator -(Vector a, Vector b)
		{
			return new Vector(a.X - b.X, a.Y - b.Y);
		}

		public static Vector operator *(Vector v, double scalar)
		{
			return new Vector(v.X * scalar, v.Y * scalar);
		}

		public static Vector operator /(Vector v, double scalar)
		{
			return new Vector(v.X / scalar, v.Y / scalar);
		}
	}
}
