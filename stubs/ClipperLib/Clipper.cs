// Stand-in for the Clipper 6 surface the code calls (IntPoint, Clipper with open paths and a
// PolyTree, ClipperOffset, the enums), under the project's namespace. The clipping and offsetting
// itself is handed on to the served Clipper2 package.
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace com.ixberel.portable.ClipperLib
{
	public struct IntPoint
	{
		public long X;
		public long Y;

		public IntPoint(long x, long y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Truncates toward zero.
		/// </summary>
		public IntPoint(double x, double y)
		{
			X = (long)x;
			Y = (long)y;
		}
	}

	// The enum values equal Clipper2's, so they pass on by a cast.
	public enum ClipType { ctIntersection = 1 }

	public enum PolyType { ptSubject, ptClip }

	public enum PolyFillType { pftEvenOdd = 0 }

	public enum JoinType { jtRound = 3 }

	public enum EndType { etOpenRound = 4 }

	public class PolyNode
	{
		public List<IntPoint> Contour { get; } = new List<IntPoint>();

		public List<PolyNode> Childs { get; } = new List<PolyNode>();

		public int ChildCount
		{
			get { return Childs.Count; }
		}
	}

	/// <summary>
	/// Closed results keep their nesting; open results are top-level children.
	/// </summary>
	public class PolyTree : PolyNode
	{
	}

	public class Clipper
	{
		private readonly Clipper64 clipper = new Clipper64();

		/// <summary>
		/// Like Clipper 6, refuses a path too short to clip: a closed one needs 3 points, an open one
		/// 2.
		/// </summary>
		public bool AddPath(List<IntPoint> pg, PolyType polyType, bool closed)
		{
			if (pg == null || pg.Count < (closed ? 3 : 2))
			{
				return false;
			}
			var path = ToPath64(pg);
			if (!closed)
			{
				clipper.AddOpenSubject(path);
			}
			else if (polyType == PolyType.ptSubject)
			{
				clipper.AddSubject(path);
			}
			else
			{
				clipper.AddClip(path);
			}
			return true;
		}

		public bool Execute(ClipType clipType, PolyTree polytree, PolyFillType fillType = PolyFillType.pftEvenOdd)
		{
			var closed = new PolyTree64();
			var open = new Paths64();
			var result = clipper.Execute((Clipper2Lib.ClipType)clipType, (FillRule)fillType, closed, open);
			polytree.Childs.Clear();
			AddChildren(polytree, closed);
			foreach (var path in open)
			{
				var node = new PolyNode();
				node.Contour.AddRange(ToIntPoints(path));
				polytree.Childs.Add(node);
			}
			return result;
		}

		/// <summary>
		/// Signed: positive for a counter-clockwise path (Y up).
		/// </summary>
		public static double Area(List<IntPoint> poly)
		{
			return Clipper2Lib.Clipper.Area(ToPath64(poly));
		}

		private static void AddChildren(PolyNode node, PolyPath64 path)
		{
			for (var i = 0; i < path.Count; i++)
			{
				var child = new PolyNode();
				child.Contour.AddRange(ToIntPoints(path[i].Polygon));
				AddChildren(child, path[i]);
				node.Childs.Add(child);
			}
		}

		internal static Path64 ToPath64(IEnumerable<IntPoint> pg)
		{
			return new Path64(pg.Select(p => new Point64(p.X, p.Y)));
		}

		internal static IEnumerable<IntPoint> ToIntPoints(Path64 path)
		{
			return path.Select(p => new IntPoint(p.X, p.Y));
		}
	}

	public class ClipperOffset
	{
		private readonly Clipper2Lib.ClipperOffset offset;

		public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
		{
			offset = new Clipper2Lib.ClipperOffset(miterLimit, arcTolerance);
		}

		public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
		{
			offset.AddPath(Clipper.ToPath64(path), (Clipper2Lib.JoinType)joinType, (Clipper2Lib.EndType)endType);
		}

		public void Execute(ref List<List<IntPoint>> solution, double delta)
		{
			var result = new Paths64();
			offset.Execute(delta, result);
			solution = result.Select(path => Clipper.ToIntPoints(path).ToList()).ToList();
		}
	}
}
