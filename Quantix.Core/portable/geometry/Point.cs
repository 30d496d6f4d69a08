namespace com.ixberel.portable.geometry
{
	/// <summary>
	/// A point on the flat metre grid: X is east, Y is north.
	/// </summary>
	public struct Point
	{
		public Point(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; }

		public double Y { get; }
	}
}
