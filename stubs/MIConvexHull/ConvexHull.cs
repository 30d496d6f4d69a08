// Stand-in for the MIConvexHull members the code calls: DefaultVertex and ConvexHull.Create(..).Points,
// a 2-D hull (Position[0] = x, Position[1] = y) by the monotone chain, in counter-clockwise order.
using System.Collections.Generic;
using System.Linq;

namespace MIConvexHull
{
	public class DefaultVertex
	{
		public double[] Position { get; set; }
	}

	public class ConvexHull2D
	{
		internal ConvexHull2D(IEnumerable<DefaultVertex> points)
		{
			Points = points;
		}

		/// <summary>
		/// The hull vertices counter-clockwise, each once, collinear points dropped.
		/// </summary>
		public IEnumerable<DefaultVertex> Points { get; }
	}

	public static class ConvexHull
	{
		public static ConvexHull2D Create(IList<DefaultVertex> data)
		{
			var sorted = data.OrderBy(v => v.Position[0]).ThenBy(v => v.Position[1]).ToList();
			if (sorted.Count < 3)
			{
				return new ConvexHull2D(sorted);
			}
			var hull = new List<DefaultVertex>();
			// Lower chain left to right, then upper chain right to left; each drops the points that
			// do not turn left.
			for (var pass = 0; pass < 2; pass++)
			{
				var start = hull.Count;
				foreach (var v in sorted)
				{
					while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 0)
					{
						hull.RemoveAt(hull.Count - 1);
					}
					hull.Add(v);
				}
				// The last point of each chain starts the other one.
				hull.RemoveAt(hull.Count - 1);
				sorted.Reverse();
			}
			return new ConvexHull2D(hull);
		}

		private static double Cross(DefaultVertex o, DefaultVertex a, DefaultVertex b)
		{
			return (a.Position[0] - o.Position[0]) * (b.Position[1] - o.Position[1])
				- (a.Position[1] - o.Position[1]) * (b.Position[0] - o.Position[0]);
		}
	}
}
