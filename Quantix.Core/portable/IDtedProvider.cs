/*
 * Declares what a DTED source must offer: requesting coverage for a box given as a north, south,
 * east, west tuple, checking whether coverage already exists, reading a value at a latitude and
 * longitude, and reporting coverage status through an event.
 */
using System;

namespace com.ixberel.portable
{
    public delegate void OnEnsureDtedCoverageUpdate(IDtedProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureDtedCoverageStatus status);
    public interface IDtedProvider
    {
        event OnEnsureDtedCoverageUpdate ensureDtedCoverageUpdate;

        void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool hasInternetAccess, int padMeters = 0);
        /// <summary>
        /// Overload that takes padding as a four-value tuple instead of one meter amount.
        /// </summary>
        void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool hasInternetAccess, Tuple<double, double, double, double> padding);

        // Return true if there is existing coverage that contains the northSouthEastWest extents
        bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, int padMeters = 0);
        bool CheckExistingCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding);

        /// <summary>
        /// Declared on the interface because C# lets only the declaring class raise the event
        /// itself.
        /// </summary>
        void InvokeEnsureDtedCoverageUpdate(IDtedProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureDtedCoverageStatus status);

        double GetDted(double lat, double lon);
        bool Run { get; set; }
    }
}
