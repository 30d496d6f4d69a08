using System;

namespace com.ixberel.portable.esri
{
	public class TileBounds
	{
		public TileBounds(double minX, double minY, double maxX, double maxY)
		{
			MinX = minX;
			MaxX = maxX;
			MinY = minY;
			MaxY = maxY;
		}

		public double MinX { get; }
		public double MinY { get; }
		public double MaxX { get; }
		public double MaxY { get; }
	}

	public class XYPairDouble
	{
		public XYPairDouble(double x, double y)
		{
			X = x;
			Y = y;
		}

		public double X { get; }
		public double Y { get; }
	}

	public class XYPairInt
	{
		public XYPairInt(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int X { get; }
		public int Y { get; }
	}

	/// <summary>
	/// Spherical web-mercator math. Pixel and tile coordinates count from the bottom-left corner
	/// (-originShift, -originShift), so y grows northward.
	/// </summary>
	public class GlobalMercator
	{
		private const double PI = 3.141592653589793;

		// The size (in pixels) of the tiles we'll be using.
		private readonly double initialResolution;
		private readonly double originShift;
		private readonly int tileSize;

		public GlobalMercator(int tileSize = 256)
		{
			this.tileSize = tileSize;
			// 40075016.685578488 is 2·π·6378137 meters. Dividing by 256 gives 156543.03 meters per
			// pixel at zoom 0.
			initialResolution = 40075016.685578488/tileSize; // 156543.0339;	// '156543.033928041 'Meter/pixel For zoom z = 0
			// Half the circumference, so meter coordinates run from -20037508.34 to +20037508.34.
			originShift = 20037508.342789244; // '2 * PI * 6378137 / 2.0 the 4326 projection is -90 to +90 vertically and -180 to +180 horizontally
		}

		/// <summary>
		///     Find the center of the bounding box.
		/// </summary>
		/// <returns>The center of bounding box.</returns>
		/// <param name="boundingBox">north,south,east,west EPSG 4326.</param>
		public Tuple<double, double, double, double> CenterOfBoundingBox(
			Tuple<double, double, double, double> boundingBox)
		{
			var nsew = boundingBox;
			// Both returned corners equal the center. For example, N=2 m and S=0 m give
			// newN=newS=1 m.
			var nw = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item1, nsew.Item4); // outer, vert, horz
			var se = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item2, nsew.Item3);
			var vert = Math.Abs(nw.Y - se.Y);
			var horz = Math.Abs(se.X - nw.X);
			var newN = nw.Y - vert/2;
			var newS = se.Y + vert/2;
			var newW = se.X - horz/2;
			var newE = nw.X + horz/2;
			var newNw = ConvertEpsg900913ToEpsg4326(newE, newN);
			var newSw = ConvertEpsg900913ToEpsg4326(newW, newS);
			return new Tuple<double, double, double, double>(newNw.Y, newSw.Y, newSw.X, newNw.X);
		}

		/// <summary>
		///     Pads the bounding box by specified meters.
		/// </summary>
		/// <returns>The bounding box.</returns>
		/// <param name="boundingBox">Bounding box EPSG 4326 (nsew).</param>
		/// <param name="padMeters">Pad meters.</param>
		public Tuple<double, double, double, double> PadBoundingBox(
			Tuple<double, double, double, double> boundingBox, double padMeters)
		{
			// A zero or negative pad returns the same instance unchanged.
			if (padMeters <= 0)
			{
				return boundingBox;
			}
			var nsew = boundingBox;
			var nw = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item1, nsew.Item4);
			var se = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item2, nsew.Item3);
			// The padding is in mercator meters, which stretch by 1/cos(latitude). At 60°
			// latitude, 100 pad meters cover about 50 ground meters.
			var newN = nw.Y + padMeters;
			var newS = se.Y - padMeters;
			var newE = se.X + padMeters;
			var newW = nw.X - padMeters;
			var newNw = ConvertEpsg900913ToEpsg4326(newW, newN);
			var newSw = ConvertEpsg900913ToEpsg4326(newE, newS);
			return new Tuple<double, double, double, double>(newNw.Y, newSw.Y, newSw.X, newNw.X);
		}

		/// <summary>
		///     Pads the bounding box by specified meters.
		/// </summary>
		/// <returns>The bounding box.</returns>
		/// <param name="boundingBox">Bounding box EPSG 4326 (nsew).</param>
		/// <param name="padMeters">NSEW Pad meters.</param>
		public Tuple<double, double, double, double> PadBoundingBox(
			Tuple<double, double, double, double> boundingBox, Tuple<double, double, double, double> padMeters)
		{
			// This overload has no guard, so negative values shrink the box.
			var nsew = boundingBox;
			var nw = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item1, nsew.Item4);
			var se = ConvertLatLonEpsg4326ToEpsg900913(nsew.Item2, nsew.Item3);
			var newN = nw.Y + padMeters.Item1;
			var newS = se.Y - padMeters.Item2;
			var newE = se.X + padMeters.Item3;
			var newW = nw.X - padMeters.Item4;
			var newNw = ConvertEpsg900913ToEpsg4326(newW, newN);
			var newSw = ConvertEpsg900913ToEpsg4326(newE, newS);
			return new Tuple<double, double, double, double>(newNw.Y, newSw.Y, newSw.X, newNw.X);
		}

		/// <summary>
		///     Gets this 4326 coordinate in 900913.
		/// </summary>
		/// <returns>The coordinate in 900913.</returns>
		/// <param name="lat">Latitude in 4326.</param>
		/// <param name="lon">Longitude in 4326.</param>
		public XYPairDouble ConvertLatLonEpsg4326ToEpsg900913(double lat, double lon)
		{
			var x = lon*originShift/180.0;
			// y is ln(tan(45° + lat/2)) expressed in degrees, then scaled to meters. lat 0 gives
			// 0, and ±90 gives infinity.
			var y = Math.Log(Math.Tan((90 + lat)*PI/360.0))/(PI/180.0);
			y = y*originShift/180.0;
			return new XYPairDouble(x, y);
		}

		/// <summary>
		///     Gets this 900913 coordinate in 4326.
		/// </summary>
		/// <returns>The coordinate in 4326.</returns>
		/// <param name="mx">Mx.</param>
		/// <param name="my">My.</param>
		public XYPairDouble ConvertEpsg900913ToEpsg4326(double mx, double my)
		{
			var lon = mx/originShift*180.0;
			var lat = my/originShift*180.0;
			// The inverse maps back with lat = 2·atan(e^y) − 90°, where y is in degrees.
			lat = 180/PI*(2*Math.Atan(Math.Exp(lat*PI/180.0)) - PI/2.0);
			return new XYPairDouble(lon, lat);
		}

		/// <summary>
		///     Converts EPSG 900913 to pyramid pixel coordinates in given zoom level.
		/// </summary>
		/// <returns>The y pixel tile.</returns>
		/// <param name="mx">Mx.</param>
		/// <param name="my">My.</param>
		public XYPairInt ConvertEpsg900913ToPyramidPixels(double mx, double my, int zoom)
		{
			// The cast truncates toward zero, so 255.9 becomes pixel 255.
			var res = ResolutionForZoom(zoom);
			var px = (mx + originShift)/res;
			var py = (my + originShift)/res;
			return new XYPairInt((int) px, (int) py);
		}

		/// <summary>
		///     Converts pixel coordinates in given zoom level of pyramid to EPSG 900913.
		/// </summary>
		/// <returns>The meters.</returns>
		/// <param name="px">Px.</param>
		/// <param name="py">Py.</param>
		/// <param name="zoom">Zoom.</param>
		public XYPairDouble PixelsToMeters(int px, int py, int zoom)
		{
			var res = ResolutionForZoom(zoom);
			var x = px*res - originShift;
			var y = py*res - originShift;
			return new XYPairDouble(x, y);
		}

		/// <summary>
		///     Gets the resolution for the zoom level.
		/// </summary>
		/// <returns>The for zoom.</returns>
		/// <param name="zoom">Zoom.</param>
		public double ResolutionForZoom(int zoom)
		{
			// Resolution halves at each zoom: zoom 1 gives 78271.52 meters per pixel, zoom 2 gives
			// 39135.76.
			return initialResolution/Math.Pow(2, zoom);
		}

		/// <summary>
		///     Converts pyramid pixel coordinates to coordinates of the given tile.
		/// </summary>
		/// <returns>The tile.</returns>
		/// <param name="px">Px.</param>
		/// <param name="py">Py.</param>
		public XYPairInt PixelsToTile(int px, int py)
		{
			// Pixel 256 maps to tile 0, 257 to tile 1, and 0 to -1.
			var tx = (int) (Math.Ceiling(px/(double) tileSize) - 1);
			var ty = (int) (Math.Ceiling(py/(double) tileSize) - 1);
			return new XYPairInt(tx, ty);
		}

		/// <summary>
		///     Converts pyramid pixel coordinates in a given zoom level of the pyramid to raster pixel coordinates (GDAL) in the
		///     given zoom.
		/// </summary>
		/// <returns>The raster.</returns>
		/// <param name="px">Px.</param>
		/// <param name="py">Py.</param>
		public XYPairInt PixelsToRaster(int px, int py, int zoom)
		{
			// Map size in pixels. With tileSize 256, zoom 23 and above overflow int.
			var mapSize = tileSize << zoom;
			return new XYPairInt(px, mapSize - py);
		}

		/// <summary>
		///     Converts 900913 to a XYPairInt of TMS coordinates.
		/// </summary>
		/// <returns>The to tile.</returns>
		/// <param name="mx">Mx.</param>
		/// <param name="my">My.</param>
		/// <param name="zoom">Zoom.</param>
		public XYPairInt ConvertEpsg900913ToTile(double mx, double my, int zoom)
		{
			var point = ConvertEpsg900913ToPyramidPixels(mx, my, zoom);
			return PixelsToTile(point.X, point.Y);
		}

		/// <summary>
		///     Converts TMS tile coordinates to 900913 coordinates.
		/// </summary>
		/// <returns>The tile to espg900913 bounds.</returns>
		/// <param name="tx">Tx.</param>
		/// <param name="ty">Ty.</param>
		/// <param name="zoom">Zoom.</param>
		public TileBounds ConvertTileToEspg900913Bounds(int tx, int ty, int zoom)
		{
			// The tile spans from its own corner pixel to the next tile's corner pixel.
			var min = PixelsToMeters(tx*tileSize, ty*tileSize, zoom);
			var max = PixelsToMeters((tx + 1)*tileSize, (ty + 1)*tileSize, zoom);
			return new TileBounds(min.X, min.Y, max.X, max.Y);
		}

		/// <summary>
		///     Converts TMS tile coordinates to 4326 coordinates
		/// </summary>
		/// <returns>The tile to espg4326 bounds.</returns>
		/// <param name="tx">Tx.</param>
		/// <param name="ty">Ty.</param>
		/// <param name="zoom">Zoom.</param>
		public TileBounds ConvertTileToEspg4326Bounds(int tx, int ty, int zoom)
		{
			var bounds = ConvertTileToEspg900913Bounds(tx, ty, zoom);
			var min = ConvertEpsg900913ToEpsg4326(bounds.MinX, bounds.MinY);
			var max = ConvertEpsg900913ToEpsg4326(bounds.MaxX, bounds.MaxY);
			return new TileBounds(min.X, min.Y, max.X, max.Y);
		}

		public int ZoomForPixelSize(int pixelSize)
		{
			// Picks the zoom just before the first one finer than pixelSize. For example, 100000
			// gives zoom 0 and 1 gives zoom 17. If none is finer within 30 zooms, the result is 0.
			for (var i = 0; i < 30; i++)
			{
				if (pixelSize > ResolutionForZoom(i))
				{
					return i != 0 ? i - 1 : 0; // We don't want to scale up
				}
			}
			return 0;
		}

		/// <summary>
		///     Converts TMS tile coordinates to Google tile coordinates.
		/// </summary>
		/// <returns>The to google tile.</returns>
		/// <param name="tx">Tx.</param>
		/// <param name="ty">Ty.</param>
		/// <param name="zoom">Zoom.</param>
		public XYPairInt ConvertTmsTileToGoogleTile(int tx, int ty, int zoom)
		{
			return new XYPairInt(tx, (int) Math.Pow(2, zoom) - 1 - ty);
		}

		/// <summary>
		///     Converts TMS tile coordinates to Microsoft QuadTree
		/// </summary>
		public XYPairInt ConvertTmsTileToMicrosoftQuadTree(int tx, int ty, int zoom)
		{
			var quadKey = new XYPairInt(0, 0);
			return quadKey;
		}
	}
}
