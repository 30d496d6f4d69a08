namespace com.ixberel.portable.geometry.operation
{
	/// <summary>
	/// A 2x2 matrix, rows (m11, m12) and (m21, m22), applied to column vectors.
	/// </summary>
	public struct Matrix
	{
		private readonly double m11;
		private readonly double m12;
		private readonly double m21;
		private readonly double m22;

		public Matrix(double m11, double m12, double m21, double m22)
		{
			this.m11 = m11;
			this.m12 = m12;
			this.m21 = m21;
			this.m22 = m22;
		}

		public static Vector operator *(Matrix m, Vector v)
		{
			return new Vector(m.m11 * v.X + m.m12 * v.Y, m.m21 * v.X + m.m22 * v.Y);
		}
	}
}
