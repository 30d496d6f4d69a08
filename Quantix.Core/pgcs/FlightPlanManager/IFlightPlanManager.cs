/*
 * Contract for building flight-plan JSON from an area-of-interest name, takeoff and landing points
 * and imaging settings, with a Run switch.
 */
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public interface IFlightPlanManager
    {
        string GenerateFlightPlanJson(string areaOfInterestName, LatLon takeoff, LatLon land, string gcsVersion, string imagingUserType, double imagingAGL, double imagingOverlap);

        bool Run { get; set; }

        void LoadAreasOfInterest();

        void SaveAreasOfInterest();
    }
}
