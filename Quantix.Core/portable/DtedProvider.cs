using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using com.ixberel.portable.geo;
using com.ixberel.portable.IsolatedStorage;

namespace com.ixberel.portable
{
    /// <summary>
    /// Ground elevations from standard 1-degree DTED level 1 cells kept in local storage under
    /// dted/, named as on DTED media: e008/n47.dt1 covers 47° to 48° N and 8° to 9° E. Cells that
    /// are missing are fetched from the address in QUANTIX_DTED_URL with that name appended; the
    /// code names no DTED server, so with no setting nothing can be fetched.
    /// </summary>
    public class DtedProvider : IDtedProvider
    {
        private const string STORAGE_FOLDER = "dted/";

        /// <summary>
        /// The UHL (80 bytes), DSI (648) and ACC (2700) records come before the first elevation
        /// column; the UHL holds the number of columns at 47 and of points in each at 51.
        /// </summary>
        private const int DATA_OFFSET = 80 + 648 + 2700;

        /// <summary>
        /// Each column, west to east, is the sentinel, a 3-byte block count and 2-byte longitude
        /// and latitude counts, then the elevations south to north and a 4-byte checksum.
        /// </summary>
        private const int COLUMN_HEADER_LENGTH = 8;
        private const int COLUMN_CHECKSUM_LENGTH = 4;
        private const byte SENTINEL = 0xAA;

        private static readonly string DownloadUrl = Environment.GetEnvironmentVariable("QUANTIX_DTED_URL");
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly IIsolatedAppStorage isolatedAppStorage;
        private readonly ConcurrentDictionary<string, byte[]> cells = new ConcurrentDictionary<string, byte[]>();

        public DtedProvider(IIsolatedAppStorage isolatedAppStorage)
        {
            this.isolatedAppStorage = isolatedAppStorage;
        }

        public event OnEnsureDtedCoverageUpdate ensureDtedCoverageUpdate;

        public bool Run { get; set; }

        public void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool hasInternetAccess, int padMeters = 0)
        {
            EnsureCoverage(northSouthEastWest, hasInternetAccess, new Tuple<double, double, double, double>(padMeters, padMeters, padMeters, padMeters));
        }

        /// <summary>
        /// Reports Ready when the stored cells cover the padded box, otherwise Empty without
        /// internet access, and Downloaded or Failed after fetching the missing cells.
        /// </summary>
        public void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool hasInternetAccess, Tuple<double, double, double, double> padding)
        {
            var status = EnsureDtedCoverageStatus.Ready;
            lock (this)
            {
                if (!CheckExistingCoverage(northSouthEastWest, padding))
                {
                    status = hasInternetAccess ? DownloadCells(GetCellNames(northSouthEastWest, padding)) : EnsureDtedCoverageStatus.Empty;
                }
            }
            InvokeEnsureDtedCoverageUpdate(this, northSouthEastWest, status);
        }

        public bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0)
        {
            return CheckExistingCoverage(northSouthEastWest, new Tuple<double, double, double, double>(padMeters, padMeters, padMeters, padMeters));
        }

        public bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding)
        {
            foreach (var name in GetCellNames(northSouthEastWest, padding))
            {
                if (!isolatedAppStorage.FileExists(STORAGE_FOLDER + name))
                {
                    return false;
                }
            }
            return true;
        }

        public void InvokeEnsureDtedCoverageUpdate(IDtedProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureDtedCoverageStatus status)
        {
            ensureDtedCoverageUpdate?.Invoke(provider, northSouthEastWest, status);
        }

        /// <summary>
        /// The elevation in metres, interpolated between the four posts around the point; 0 where
        /// no stored cell covers it.
        /// </summary>
        public double GetDted(double lat, double lon)
        {
            byte[] cell = GetCell(GetCellName((int)Math.Floor(lat), (int)Math.Floor(lon)));
            if (cell == null)
            {
                return 0;
            }
            int columns = int.Parse(Encoding.ASCII.GetString(cell, 47, 4));
            int rows = int.Parse(Encoding.ASCII.GetString(cell, 51, 4));
            double x = (lon - Math.Floor(lon)) * (columns - 1);
            double y = (lat - Math.Floor(lat)) * (rows - 1);
            int column = Math.Min((int)x, columns - 2);
            int row = Math.Min((int)y, rows - 2);
            double east = x - column;
            double north = y - row;
            return (GetPost(cell, rows, column, row) * (1 - east) + GetPost(cell, rows, column + 1, row) * east) * (1 - north)
                + (GetPost(cell, rows, column, row + 1) * (1 - east) + GetPost(cell, rows, column + 1, row + 1) * east) * north;
        }

        /// <summary>
        /// The names of the cells that cover the box padded by the metres given north, south, east
        /// and west.
        /// </summary>
        private static IEnumerable<string> GetCellNames(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding)
        {
            double middle = (northSouthEastWest.Item1 + northSouthEastWest.Item2) / 2;
            int north = (int)Math.Floor(northSouthEastWest.Item1 + Latitude.FromMeters(padding.Item1, middle));
            int south = (int)Math.Floor(northSouthEastWest.Item2 - Latitude.FromMeters(padding.Item2, middle));
            int east = (int)Math.Floor(northSouthEastWest.Item3 + Longitude.FromMeters(padding.Item3, middle));
            int west = (int)Math.Floor(northSouthEastWest.Item4 - Longitude.FromMeters(padding.Item4, middle));
            for (int lat = south; lat <= north; lat++)
            {
                for (int lon = west; lon <= east; lon++)
                {
                    yield return GetCellName(lat, lon);
                }
            }
        }

        /// <summary>
        /// The cell whose south-west corner is at the given whole degrees, e.g. w083/n40.dt1.
        /// </summary>
        private static string GetCellName(int lat, int lon)
        {
            return string.Format("{0}{1:000}/{2}{3:00}.dt1", lon < 0 ? "w" : "e", Math.Abs(lon), lat < 0 ? "s" : "n", Math.Abs(lat));
        }

        private EnsureDtedCoverageStatus DownloadCells(IEnumerable<string> names)
        {
            try
            {
                foreach (var name in names)
                {
                    if (!isolatedAppStorage.FileExists(STORAGE_FOLDER + name))
                    {
                        byte[] cell = httpClient.GetByteArrayAsync(DownloadUrl + name).Result;
                        if (Encoding.ASCII.GetString(cell, 0, 3) != "UHL" || cell[DATA_OFFSET] != SENTINEL)
                        {
                            Logger.Instance.LogMessage("DtedProvider: " + name + " is not a DTED cell.");
                            return EnsureDtedCoverageStatus.Failed;
                        }
                        isolatedAppStorage.CreateDirectory(STORAGE_FOLDER + name.Split('/')[0]);
                        using (var stream = isolatedAppStorage.CreateFile(STORAGE_FOLDER + name))
                        {
                            stream.Write(cell, 0, cell.Length);
                        }
                    }
                }
                return EnsureDtedCoverageStatus.Downloaded;
            }
            catch (Exception e)
            {
                Logger.Instance.LogException(e);
                return EnsureDtedCoverageStatus.Failed;
            }
        }

        /// <summary>
        /// A stored cell, read once and kept; null when it is not stored. Cells are read one at a
        /// time, since storage opens a file for one reader.
        /// </summary>
        private byte[] GetCell(string name)
        {
            byte[] cell;
            if (!cells.TryGetValue(name, out cell))
            {
                lock (cells)
                {
                    if (!cells.TryGetValue(name, out cell) && isolatedAppStorage.FileExists(STORAGE_FOLDER + name))
                    {
                        using (var stream = isolatedAppStorage.OpenFile(STORAGE_FOLDER + name, EnumFileMode.Open))
                        using (var memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            cell = memory.ToArray();
                            cells[name] = cell;
                        }
                    }
                }
            }
            return cell;
        }

        /// <summary>
        /// Elevations are big-endian signed magnitude: the top bit is the sign.
        /// </summary>
        private static int GetPost(byte[] cell, int rows, int column, int row)
        {
            int offset = DATA_OFFSET + column * (COLUMN_HEADER_LENGTH + 2 * rows + COLUMN_CHECKSUM_LENGTH) + COLUMN_HEADER_LENGTH + 2 * row;
            int magnitude = ((cell[offset] & 0x7F) << 8) | cell[offset + 1];
            return (cell[offset] & 0x80) != 0 ? -magnitude : magnitude;
        }
    }
}
