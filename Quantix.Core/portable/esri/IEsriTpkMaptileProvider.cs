/*
 * Contract for a provider backed by one unpacked tile package: its covered area as a north, south,
 * east, west tuple, tile lookup by URL, coverage tests against a requested box, and JSON
 * persistence of its paths, pack size and area.
 */
using System;
using System.IO;
using System.Threading;

namespace com.ixberel.portable.esri
{
  public interface IEsriTpkMaptileProvider
  {
    Tuple<double, double, double, double> NorthSouthEastWest { get; }
    string Id { get; }
    int PackSize { get; }

    bool EnsuresCoverageForBoundingBox(
      Tuple<double, double, double, double> northSouthEastWest,
      int padMeters = 0);

    bool EnsuresCoverageForBoundingBox(
      Tuple<double, double, double, double> northSouthEastWest,
      Tuple<double, double, double, double> padding);

    MemoryStream ConditionallyRetrieveMaptileFromLocalCache(
      string webUrlStrippedOfGetParams,
      CancellationToken cancellationToken);

    string RootPathInIsolatedStorage { get; }
    string AllLayersPathInIsolatedStorage { get; }

    void SetFromJsonString(string json);
    string GetJsonString();
  }
}
