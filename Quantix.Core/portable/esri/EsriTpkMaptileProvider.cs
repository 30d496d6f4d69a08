/*
 * Serves map tiles from an unpacked compact tile cache in isolated storage and describes the area
 * that cache covers. A tile URL's zoom and two tile numbers choose a .bundlx/.bundle pair and a
 * slot; the index gives the tile's offset in the bundle, where a length prefix precedes the image
 * bytes. The covered area is a north, south, east, west tuple in degrees. The coverage overloads
 * compare it with requested areas, and GetJsonString and SetFromJsonString save it together with
 * the paths and pack size.
 */
using System;
using System.Collections.Concurrent;
using System.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable.IsolatedStorage;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.esri
{
  public class EsriTpkMaptileProvider : MaptileProviderKeys, IEsriTpkMaptileProvider
  {
    private const string KEY_BOUNDING_BOX = "bb";
    private const string KEY_ROOT_PATH = "root_path";
    private const string KEY_ALL_LAYERS_PATH = "all_layers_path";
    private const string KEY_PACK_SIZE = "pack_size";

    /// <summary>
    /// Sizes of a .bundlx slot (a tile offset) and of the length prefix before each tile in the
    /// .bundle.
    /// </summary>
    private const int OFFSET_BUFFER_LENGTH = 5;
    private const int LENGTH_BUFFER_LENGTH = 4;


    public const string EXTENSION_BUNDLE = ".bundle";
    public const string EXTENSION_BUNDLX = ".bundlx";
    /// <summary>
    /// Both locks are per instance, so they serialize reads within one provider only.
    /// </summary>
    private readonly object bundleLock;
    private readonly object bundlexLock;
    private readonly IIsolatedAppStorage isolatedAppStorage;

    public EsriTpkMaptileProvider(IIsolatedAppStorage isolatedAppStorage, string json)
    {
      this.isolatedAppStorage = isolatedAppStorage;
      bundleLock = new object();
      bundlexLock = new object();
      SetFromJsonString(json);
    }

    public EsriTpkMaptileProvider(
      IIsolatedAppStorage isolatedAppStorage,
      string rootPathInIsolatedStorage,
      string allLayersPathInIsolatedStorage,
      Tuple<double, double, double, double> northSouthEastWest, 
      int packSize = 128)
    {
      bundleLock = new object();
      bundlexLock = new object();
      this.isolatedAppStorage = isolatedAppStorage;
      RootPathInIsolatedStorage = rootPathInIsolatedStorage;
      NorthSouthEastWest = northSouthEastWest;
      AllLayersPathInIsolatedStorage = allLayersPathInIsolatedStorage;
      PackSize = packSize;
    }

    #region Public Interface

    public Tuple<double, double, double, double> NorthSouthEastWest { get; protected set; }

    public string Id => base.GetIdForBoundingBox(NorthSouthEastWest);

    public int PackSize { get; protected set; }

    public string RootPathInIsolatedStorage { get; protected set; }

    public string AllLayersPathInIsolatedStorage { get; protected set; }

    /// <summary>
    /// The box comes as JSON text under "bb", so both the escaped string that GetJsonString writes
    /// and a nested object parse; it maps as north = ymax, south = ymin, east = xmax, west = xmin.
    /// A missing key or bad number is caught, and properties set before that point keep their new
    /// values.
    /// </summary>
    public void SetFromJsonString(string json)
    {
      try
      {
        var jObj = JObject.Parse(json);

        AllLayersPathInIsolatedStorage = jObj[KEY_ALL_LAYERS_PATH].ToString();
        RootPathInIsolatedStorage = jObj[KEY_ROOT_PATH].ToString();
        PackSize = Convert.ToInt32(jObj[KEY_PACK_SIZE].ToString());

        var jObjBb = JObject.Parse(jObj[KEY_BOUNDING_BOX].ToString());

        var xmin = Convert.ToDouble(jObjBb["xmin"]);
        var ymin = Convert.ToDouble(jObjBb["ymin"]);
        var xmax = Convert.ToDouble(jObjBb["xmax"]);
        var ymax = Convert.ToDouble(jObjBb["ymax"]);

        NorthSouthEastWest = new Tuple<double, double, double, double>(ymax, ymin, xmax, xmin);
      }
      catch (Exception e)
      {
        var m = e.Message;
      }
    }

    public string GetJsonString()
    {
      var jObj = new JObject
      {
        [KEY_BOUNDING_BOX] = GetNorthSouthEastWestJson(),
        [KEY_ALL_LAYERS_PATH] = AllLayersPathInIsolatedStorage,
        [KEY_PACK_SIZE] = PackSize,
        [KEY_ROOT_PATH] = RootPathInIsolatedStorage
      };

      return jObj.ToString(Formatting.None);
    }

    /// <summary>
    /// True when the requested box, after PadBoundingBox applies the padding, still lies inside
    /// this cache's extent on all four sides; null padding gives false.
    /// </summary>
    public bool EnsuresCoverageForBoundingBox(
      Tuple<double, double, double, double> northSouthEastWest,
      Tuple<double, double, double, double> padding
      )
    {
      Tuple<double, double, double, double> boundingBox = null;
      if (padding == null) return false;

      var gm = new GlobalMercator(256);

      boundingBox = gm.PadBoundingBox(northSouthEastWest, padding);


      return boundingBox.Item1 <= NorthSouthEastWest.Item1 &&
             boundingBox.Item2 >= NorthSouthEastWest.Item2 &&
             boundingBox.Item3 <= NorthSouthEastWest.Item3 &&
             boundingBox.Item4 >= NorthSouthEastWest.Item4;
    }

    /// <summary>
    /// This overload instead pads the cache's own extent by padMeters in Mercator meters and tests
    /// whether the requested box fits inside it. A negative padMeters uses the extent as stored,
    /// and zero still round-trips through Mercator.
    /// </summary>
    public bool EnsuresCoverageForBoundingBox(
      Tuple<double, double, double, double> northSouthEastWest,
      int padMeters = 0
      )
    {
      Tuple<double, double, double, double> boundingBox = NorthSouthEastWest;

      if (padMeters >= 0)
      {
        var gm = new GlobalMercator(256);

        // Converting the north-west and south-east corners to EPSG:900913 lets the padding be
        // added in meters: a padMeters of 1000 moves the north edge 1000 m up and the west edge
        // 1000 m left.
        var nw = gm.ConvertLatLonEpsg4326ToEpsg900913(NorthSouthEastWest.Item1, NorthSouthEastWest.Item4);
        var se = gm.ConvertLatLonEpsg4326ToEpsg900913(NorthSouthEastWest.Item2, NorthSouthEastWest.Item3);

        var northMeters = nw.Y + padMeters;
        var southMeters = se.Y - padMeters;
        var eastMeters = se.X + padMeters;
        var westMeters = nw.X - padMeters;

        var pixelConvert = gm.ConvertEpsg900913ToEpsg4326(westMeters, northMeters);
        var pixelConvert1 = gm.ConvertEpsg900913ToEpsg4326(eastMeters, southMeters);

        boundingBox = new Tuple<double, double, double, double>(
          pixelConvert.Y,
          pixelConvert1.Y, pixelConvert1.X,
          pixelConvert.X
          );
      }

      return northSouthEastWest.Item1 <= boundingBox.Item1 &&
             northSouthEastWest.Item2 >= boundingBox.Item2 &&
             northSouthEastWest.Item3 <= boundingBox.Item3 &&
             northSouthEastWest.Item4 >= boundingBox.Item4;
    }

    public MemoryStream ConditionallyRetrieveMaptileFromLocalCache(
      string webUrlStrippedOfGetParams,
      CancellationToken cancellationToken)
    {
      // The URL must end in zoom/x/y; an extension on y (".jpeg", ".png") is stripped.
      var parts = Path.ChangeExtension(webUrlStrippedOfGetParams, null).Split('/');

      // A segment that isn't an integer makes Convert.ToInt32 throw to the caller.
      var xTile = Convert.ToInt32(parts[parts.Length - 2]);
      var yTile = Convert.ToInt32(parts[parts.Length - 1]);
      var zoom = Convert.ToInt32(parts[parts.Length - 3]);

      // Rounds each tile number down to the start of its pack: 300 becomes 256 with PackSize 128.
      int xGroup = PackSize*(xTile/PackSize);
      int yGroup = PackSize*(yTile/PackSize);

      // The second-to-last segment's group fills the R part of the bundle name and the last
      // segment's group fills the C part.
      var basePathForBundle =
        GetBundlePath(AllLayersPathInIsolatedStorage, zoom, xGroup, yGroup);

      var bundlexPath = basePathForBundle + EXTENSION_BUNDLX;
      var bundlePath = basePathForBundle + EXTENSION_BUNDLE;

      // Example: tiles 300 and 130 in groups 256 and 128 give slot 128*2 + 44 = 300.
      var index = 128*(yTile - yGroup) + (xTile - xGroup);

      return ReadTileFromBundle(bundlexPath, bundlePath, index);
    }



    #endregion

    #region Protected Methods

    /// <summary>
    /// Level 12 with groups 256 and 128 gives "L12/R0100C0080": the level as two decimal digits,
    /// then each group as four upper-case hex digits. allLayersPath is prefixed directly, so it
    /// must end with a separator.
    /// </summary>
    protected string GetBundlePath(string allLayersPath, int level, int rGroup, int cGroup)
    {
      string bundlePath = allLayersPath +
                          "L" + level.ToString("D2").ToUpper() + "/" +
                          "R" + rGroup.ToString("X4").ToUpper() +
                          "C" + cGroup.ToString("X4").ToUpper();

      return bundlePath;
    }

    /// <summary>
    /// Returns null when either file is missing, a read comes up short, the length is outside 1 to
    /// 199,999 bytes, or an exception is caught and logged.
    /// </summary>
    protected MemoryStream ReadTileFromBundle(string bundlxPath, string bundlePath, int index)
    {
      MemoryStream ms = null;

      if (isolatedAppStorage.FileExists(bundlxPath) && isolatedAppStorage.FileExists(bundlePath))
      {
        try
        {
          int res = 0;
          var offsetBuffer = new byte[OFFSET_BUFFER_LENGTH];

          lock (bundlexLock)
          {
            var bundlexStream = isolatedAppStorage.OpenFile(bundlxPath,
              EnumFileMode.Open);
            // Slots follow a 16-byte header, so slot 300 starts at 16 + 5*300 = 1516.
            bundlexStream.Seek(16 + OFFSET_BUFFER_LENGTH*index, SeekOrigin.Begin);
            res = bundlexStream.Read(offsetBuffer, 0, OFFSET_BUFFER_LENGTH);
            bundlexStream.Dispose();
          }


          if (res == OFFSET_BUFFER_LENGTH)
          {
            // Reads a little-endian 5-byte offset; the fifth byte is widened to long before
            // scaling by 2^32.
            long offset = ((offsetBuffer[0] & 0xFF)) +
                          ((offsetBuffer[1] & 0xFF)*256) +
                          ((offsetBuffer[2] & 0xFF)*65536) +
                          ((offsetBuffer[3] & 0xFF)*16777216) +
                          (((long) offsetBuffer[4] & 0xFF)*4294967296);

            lock (bundleLock)
            {
              var lengthBuffer = new byte[LENGTH_BUFFER_LENGTH];

              var bundleStream = isolatedAppStorage.OpenFile(bundlePath, EnumFileMode.Open);
              var bundleStreamLength = bundleStream.Length;

              bundleStream.Seek(offset, SeekOrigin.Begin);
              res = bundleStream.Read(lengthBuffer, 0, LENGTH_BUFFER_LENGTH);

              if (res == LENGTH_BUFFER_LENGTH)
              {
                var length = (lengthBuffer[0] & 0xFF) +
                             ((lengthBuffer[1] & 0xFF)*256) +
                             ((lengthBuffer[2] & 0xFF)*65536) +
                             ((lengthBuffer[3] & 0xFF)*16777216);

                if (length < 200000 && length > 0)
                {
                  var buffer = new byte[length];
                  var total = 0;
                  int read;
                  // Read may return fewer bytes than asked, so this loops; a file that ends early
                  // yields a truncated tile.
                  while (total < length && (read = bundleStream.Read(buffer, total, length - total)) > 0)
                  {
                    total += read;
                  }

                  // Write leaves Position at the end of the stream, so callers must rewind it or
                  // use ToArray.
                  ms = new MemoryStream();
                  ms.Write(buffer, 0, total);
                }
              }
              bundleStream.Dispose();
            }
          }
        }
        catch (Exception e)
        {
          var m = e.Message;
          Logger.Instance.LogMessage("===========Maptile EXCEPTION!  Details to follow");
          Logger.Instance.LogException(e);
        }
      }
      return ms;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in any locale; the keys match what
    /// SetFromJsonString reads.
    /// </summary>
    protected string GetNorthSouthEastWestJson()
    {
      var json = new StringBuilder("{");
      json.Append("\"xmin\":");
      json.Append(NorthSouthEastWest.Item4.ToString(CultureInfo.InvariantCulture));
      json.Append(", ");
      json.Append("\"ymin\":");
      json.Append(NorthSouthEastWest.Item2.ToString(CultureInfo.InvariantCulture));
      json.Append(", ");
      json.Append("\"xmax\":");
      json.Append(NorthSouthEastWest.Item3.ToString(CultureInfo.InvariantCulture));
      json.Append(", ");
      json.Append("\"ymax\":");
      json.Append(NorthSouthEastWest.Item1.ToString(CultureInfo.InvariantCulture));
      json.Append("}");

      return json.ToString();
    }

    #endregion
  }
}
