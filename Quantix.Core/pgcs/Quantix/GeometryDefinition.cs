/*
 * Holds the polygon shared by fields, keep-out zones and paths. From its Coordinates it derives
 * name variants, the area in acres and a bounding box ordered north, south, east, west. A stored
 * OriginalBoundingBox, when set, replaces the computed box for quartering and corner matching. Map
 * tile coverage reports are recorded in a 3 by 4 grid, one row per provider and one column per
 * quarter, next to a single DTED status. Both are reduced to one status and a percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ixberel.portable;
using com.ixberel.portable.geo;
using com.ixberel.portable.mef;
using com.ixberel.portable.ClipperLib;

namespace com.ixberel.pgcs.Quantix
{
    public abstract class GeometryDefinition
    {
        public const double SQUARE_METERS_PER_ACRE = 4046.86;

        public string FileSystemSafeName
        {
            get { return GetFileSystemSafeName(Name); }
        }

        public string AVUploadSafeName
        {
            get { return GetAVUploadSafeName(GetFileSystemSafeName(Name)); }
        }

        public string ID { get; set; }

        public string Name { get; set; }

        public string PreviousName { get; set; }

        public GeometryType geometryType { get; protected set; }

        abstract public string ToJson();

        /// <summary>
        /// The text as it stands between the quotes of a JSON string, so that quotes, backslashes
        /// and line breaks survive a ToJson; null gives an empty string.
        /// </summary>
        protected static string JsonText(string value)
        {
            var quoted = JsonConvert.ToString(value ?? "");
            // JsonConvert.ToString returns the value wrapped in double quotes. Trimming the first
            // and last characters leaves only the escaped body, so a"b becomes a\"b.
            return quoted.Substring(1, quoted.Length - 2);
        }

        public string GetFileSystemSafeName(string name)
        {
            // Slashes become dashes, so "North/South" gives "North-South". Null stays null.
            return name?.Replace("/", "-");
        }

        private string GetAVUploadSafeName(string name)
        {
            // Spaces and underscores become dashes and '#' is removed. Applied after
            // GetFileSystemSafeName, "Field #2_A" gives "Field-2-A".
            return name?.Replace(" ", "-").Replace("#", "").Replace("_", "-");
        }

        public double Acres
        {
            get
            {                
                // Each vertex is turned into meter values, and Clipper.Area takes the area of that
                // integer polygon. The sign of that area follows winding order, so Abs makes
                // clockwise and counter-clockwise outlines agree. For example, a 100 by 100 meter
                // square gives 10000 / 4046.86, about 2.47 acres.
                var convertedPoints = new List<IntPoint>();

                foreach (var point in this.Coordinates)
                {
                    convertedPoints.Add(new IntPoint(Longitude.ToMeters(point.Lon, point.Lat), Latitude.ToMeters(point.Lat)));
                }

                return (double)Math.Abs(Clipper.Area(convertedPoints)) / SQUARE_METERS_PER_ACRE;
            }
        }

        public String OriginalBoundingBox { get; set; }


        public Tuple<Double, Double, Double, Double> BoundingBox
        {
            get
            {
                // Computed anew on each read as (largest Lat, smallest Lat, largest Lon, smallest
                // Lon). This north, south, east, west order is used by every tuple in this class.
                var latitudes = Coordinates.OrderByDescending(i => i.Lat);
                var north = latitudes.FirstOrDefault().Lat;
                var south = latitudes.LastOrDefault().Lat;

                var longitudes = Coordinates.OrderByDescending(i => i.Lon);
                var east = longitudes.FirstOrDefault().Lon;
                var west = longitudes.LastOrDefault().Lon;

                return new Tuple<Double, Double, Double, Double>(north, south, east, west);
            }
        }

        protected BoundingBoxCorner GetBoundingBoxCorner(Tuple<Double, Double, Double, Double> northSouthEastWest)
        {
            // Matches a box to a quarter by exact equality of edges with the field's box, testing
            // north before south and east before west. This works for QuarterBoundingBox results
            // because each quarter keeps two original edges untouched. The full box itself matches
            // NorthEast.
            var boundingBox = GetOriginalOrExistingBoundingBox();
            if (northSouthEastWest.Item1 == boundingBox.Item1)
            {
                if (northSouthEastWest.Item3 == boundingBox.Item3)
                    return BoundingBoxCorner.NorthEast;
                if (northSouthEastWest.Item4 == boundingBox.Item4)
                    return BoundingBoxCorner.NorthWest;
            }
            if (northSouthEastWest.Item2 == boundingBox.Item2)
            {
                if (northSouthEastWest.Item3 == boundingBox.Item3)
                    return BoundingBoxCorner.SouthEast;
                if (northSouthEastWest.Item4 == boundingBox.Item4)
                    return BoundingBoxCorner.SouthWest;
            }

            return BoundingBoxCorner.None;
        }

        public Boolean ContainsBoundingBoxCorner(Tuple<Double, Double, Double, Double> northSouthEastWest)
        {
            return GetBoundingBoxCorner(northSouthEastWest) != BoundingBoxCorner.None;
        }

        public Tuple<Double, Double, Double, Double> QuarterBoundingBox(BoundingBoxCorner corner)
        {
            // Halves the box toward the given corner. With N=10, S=0, E=20, W=0, NorthEast gives
            // (10, 5, 20, 10). BoundingBoxCorner.None returns the whole box unchanged.
            var boundingBox = GetOriginalOrExistingBoundingBox();
            Double north = boundingBox.Item1;
            Double south = boundingBox.Item2;
            Double east = boundingBox.Item3;
            Double west = boundingBox.Item4;
            if (corner == BoundingBoxCorner.NorthEast)
            {
                south += ((north - south) / 2.0);
                west += ((east - west) / 2.0);
            }
            if (corner == BoundingBoxCorner.NorthWest)
            {
                south += ((north - south) / 2.0);
                east -= ((east - west) / 2.0);
            }
            if (corner == BoundingBoxCorner.SouthEast)
            {
                north -= ((north - south) / 2.0);
                west += ((east - west) / 2.0);
            }
            if (corner == BoundingBoxCorner.SouthWest)
            {
                north -= ((north - south) / 2.0);
                east -= ((east - west) / 2.0);
            }
            return new Tuple<Double, Double, Double, Double>(north, south, east, west);
        }

        public Tuple<Double, Double, Double, Double> FullPadding(Double paddingMeters)
        {
            return new Tuple<Double, Double, Double, Double>(paddingMeters, paddingMeters, paddingMeters, paddingMeters);
        }

        public Boolean UseFullPadding()
        {
            // Returns true only when no OriginalBoundingBox text is stored.
            if (OriginalBoundingBox != null && OriginalBoundingBox.Length > 0)
                return false;
            return true;
        }

        public Tuple<Double, Double, Double, Double> GetOriginalOrExistingBoundingBox()
        {
            // OriginalBoundingBox holds '|'-separated entries, and only the first is used. It must
            // have exactly four comma-separated numbers in north, south, east, west order, so
            // "10,0,20,0|..." gives (10, 0, 20, 0). Any other count falls back to the computed
            // BoundingBox. Text that is not a number throws FormatException.
            Tuple<Double, Double, Double, Double> boundingBox = null;
            if (OriginalBoundingBox != null && OriginalBoundingBox.Length > 0)
            {
                var boxEntries = OriginalBoundingBox.Split('|');
                if (boxEntries.Length > 0)
                {
                    var coordinates = boxEntries[0].Split(',');
                    if (coordinates.Length == 4)
                        boundingBox = new Tuple<Double, Double, Double, Double>(Double.Parse(coordinates[0]), Double.Parse(coordinates[1]), Double.Parse(coordinates[2]), Double.Parse(coordinates[3]));
                }
            }
            if (boundingBox == null)
                boundingBox = BoundingBox;
            return boundingBox;
        }

        /// <summary>
        /// Get-only and created once, so constructors and callers add points to this list instead
        /// of replacing it.
        /// </summary>
        public IList<LatLon> Coordinates { get; } = new List<LatLon>();

        protected EnsureDtedCoverageStatus dtedProviderCoverageStatus;


        public Boolean checkingCoverage { get; set; }

        // 3 maptile providers, 4 would be used for the 4 quarters of the coverage area.
        protected EnsureCoverageStatus[,] maptileProviderCoverageStatus = new EnsureCoverageStatus[3, 4];

        public EnsureCoverageStatus GetMapCoverageStatus()
        {
            // check for failures first since we want to report those, even if we're still checking some other part
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    if (maptileProviderCoverageStatus[i, j] > EnsureCoverageStatus.Downloaded)
                        return maptileProviderCoverageStatus[i, j];
                }
            }

            // didn't find one, now check for Checking.  If we find one, we want to return only that, since the whole block box check isn't finished
            foreach (EnsureCoverageStatus value in Enum.GetValues(typeof(EnsureCoverageStatus)))
            {
                if (value <= EnsureCoverageStatus.Downloaded)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            if (maptileProviderCoverageStatus[i, j] == value)
                                return value;
                        }
                    }
                }
            }

            return EnsureCoverageStatus.NotChecked;
        }

        public int GetMapCoveragePercentage()
        {
            // Sums a weight over all twelve cells and truncates; statuses without a case add
            // nothing. Twelve Downloaded cells give 80.04, reported as 80. Twelve NotChecked cells
            // give 9.9996, reported as 9.
            Double totalCoverage = 0;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    switch (maptileProviderCoverageStatus[i, j])
                    {
                        case EnsureCoverageStatus.NotChecked:
                            totalCoverage += 0.8333;
                            break;
                        case EnsureCoverageStatus.Checking:
                            totalCoverage += 2.5;
                            break;
                        case EnsureCoverageStatus.Downloading:
                            totalCoverage += 5;
                            break;
                        case EnsureCoverageStatus.Downloaded:
                            totalCoverage += 6.67;
                            break;
                    }
                }
            }

            return (int)(Math.Truncate(totalCoverage));
        }

        public EnsureDtedCoverageStatus GetDtedCoverageStatus()
        {
            return dtedProviderCoverageStatus;
        }

        public void DtedProviderOnEnsureCoverageUpdate(EnsureDtedCoverageStatus status)
        {
            dtedProviderCoverageStatus = status;
        }

        public int GetDtedCoveragePercentage()
        {
            // Fixed steps of 5, 10, 15 and 20. Any other status gives 0.
            switch (dtedProviderCoverageStatus)
            {
                case EnsureDtedCoverageStatus.NotChecked:
                    return 5;
                case EnsureDtedCoverageStatus.Empty:
                    return 10;
                case EnsureDtedCoverageStatus.Failed:
                    return 15;
                case EnsureDtedCoverageStatus.Downloaded:
                    return 20;
                default:
                    return 0;
            }
        }

        protected int GetMaptileProviderIndex(IMaptileProvider provider)
        {
            // Exact, case-sensitive name match. Any unrecognized provider shares row 0 with world
            // imagery.
            switch (provider.ProviderName)
            {
                case "esri world boundaries and places":
                    return 1;
                case "esri world streets":
                    return 2;
                case "esri world imagery":    // world imagery
                default:
                    return 0;
            }
        }

        public BoundingBoxCorner OnEnsureCoverageUpdate(Tuple<Double, Double, Double, Double> northSouthEastWest, IMaptileProvider provider, EnsureCoverageStatus status)
        {
            // Empty reports are never stored, and neither are boxes that match no corner. The
            // corner is returned either way, and it indexes the grid column.
            BoundingBoxCorner corner = GetBoundingBoxCorner(northSouthEastWest);
            if (status == EnsureCoverageStatus.Empty)
                return corner;
            if (corner != BoundingBoxCorner.None)
                maptileProviderCoverageStatus[GetMaptileProviderIndex(provider), (int)corner] = status;

            return corner;
        }
    }
}
