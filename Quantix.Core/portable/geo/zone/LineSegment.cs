/*
 * Tests a straight segment against a polygon with the Clipper library in integer planar
 * coordinates. The LatLon and Point overloads all lead to the IntPoint versions. LatLon ends are
 * projected through Longitude.ToMeters and Latitude.ToMeters, and Point coordinates are rounded
 * with Convert.ToInt32, which throws on values beyond the int range. OverlapsPolygon grows the
 * segment into a rounded strip and reports whether that strip meets the polygon. IntersectsPolygon
 * clips the bare segment against the polygon and returns the vertices of the clipped pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using  com.ixberel.portable.ClipperLib;
using  com.ixberel.portable.geometry;
using com.ixberel.portable.geo.zone;

namespace com.ixberel.portable.geo.zone
{
  public static class LineSegment
  {
    public static bool OverlapsPolygon(LatLon start, LatLon end, List<IntPoint> polygon, double tolerance = 0.0)
    {
      // X comes from longitude and Y from latitude, so the polygon must be in the same meter
      // plane.
      Point p1 = new Point( Longitude.ToMeters(start.Lon), Latitude.ToMeters(start.Lat));
      Point p2 = new Point(Longitude.ToMeters(end.Lon), Latitude.ToMeters(end.Lat));
      return OverlapsPolygon(p1, p2, polygon, tolerance);
    }

    public static bool OverlapsPolygon(Point p1, Point p2, List<Point> polygon, double tolerance = 0.0)
    {
        var intPoints = polygon.Select(point => new IntPoint(
          Convert.ToInt32(point.X),
          Convert.ToInt32(point.Y))).ToList();

        return OverlapsPolygon(p1, p2, intPoints, tolerance);
    }

    public static bool OverlapsPolygon(Point p1, Point p2, List<IntPoint> polygon, double tolerance = 0.0)
    {
      var lineSegmentPolygon = new List<IntPoint>
      {
        new IntPoint(Convert.ToInt32(p1.X), Convert.ToInt32(p1.Y)),
        new IntPoint(Convert.ToInt32(p2.X), Convert.ToInt32(p2.Y))
      };

      // The arguments are a miter limit of 2 and an arc tolerance of 0.25, which sets how closely
      // the rounded ends are approximated.
      var bufferJoin = new ClipperOffset(2, .25);
      bufferJoin.AddPath(lineSegmentPolygon, JoinType.jtRound, EndType.etOpenRound);

      List<List<IntPoint>> bufferedPolygons = new List<List<IntPoint>>();
      // The strip radius is tolerance plus one unit, so a tolerance of 0.0 gives radius 1 and 4.5
      // gives 5.5.
      bufferJoin.Execute(ref bufferedPolygons, tolerance + 1);

      PolyTree intersectOut= new PolyTree();
      Clipper clipper = new Clipper();
      // Offsetting one two-point path yields one closed outline, so only the first result is
      // clipped.
      clipper.AddPath(bufferedPolygons[0], PolyType.ptSubject, true);
      clipper.AddPath(polygon, PolyType.ptClip, true);
      clipper.Execute(ClipType.ctIntersection, intersectOut);
      // Any child node means the strip and the polygon share some area.
      return intersectOut.ChildCount > 0;
    }

    public static List<Point> IntersectsPolygon(LatLon start, LatLon end, IEnumerable<IntPoint> polygon)
    {
      Point p1 = new Point(Longitude.ToMeters(start.Lon), Latitude.ToMeters(start.Lat));
      Point p2 = new Point(Longitude.ToMeters(end.Lon), Latitude.ToMeters(end.Lat));
      return IntersectsPolygon(p1, p2, polygon);
    }

    public static List<Point> IntersectsPolygon(Point p1, Point p2, IEnumerable<Point> polygon)
    {
        var intPolygon = polygon.Select(point => new IntPoint(
          Convert.ToInt32(point.X),
          Convert.ToInt32(point.Y))).ToList();

        return IntersectsPolygon(p1, p2, intPolygon);
    }

    public static List<Point> IntersectsPolygon(Point p1, Point p2, IEnumerable<IntPoint> polygon)
    {
      var lineSegmentPolygon = new List<IntPoint>
      {
        new IntPoint(Convert.ToInt32(p1.X), Convert.ToInt32(p1.Y)),
        new IntPoint(Convert.ToInt32(p2.X), Convert.ToInt32(p2.Y))
      };

      PolyTree intersectOut = new PolyTree();
      Clipper clipper = new Clipper();
      // Passing false makes the segment an open path, so the output holds only the parts of the
      // line that lie inside the polygon.
      clipper.AddPath(lineSegmentPolygon, PolyType.ptSubject, false);
      // A List is passed through as is, any other sequence is copied, and null stays null.
      clipper.AddPath(polygon as List<IntPoint> ?? (polygon != null ? polygon.ToList() : null), PolyType.ptClip, true);
      clipper.Execute(ClipType.ctIntersection, intersectOut);
      var intersectionPoints = new List<Point>();

      // Each inside piece adds its endpoints. For example, the segment (0,0)-(10,0) against a
      // square spanning 2..8 gives the points at x=2 and x=8. A line that enters twice gives four
      // points, and no overlap gives an empty list.
      if (intersectOut.ChildCount > 0)
      {
        intersectionPoints.AddRange(
        intersectOut.Childs.SelectMany(node => node.Contour, 
         (node,point) => new Point(point.X, point.Y)));
      }

      return intersectionPoints;
    }
  }
}
