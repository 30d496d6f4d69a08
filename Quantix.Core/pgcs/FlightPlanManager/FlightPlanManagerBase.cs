/*
 * Base for flight-plan managers that ties the Run switch to area-of-interest persistence: turning
 * it on loads areas, turning it off saves them, and subclasses hear each change through
 * OnRunStateChanged.
 */
using com.ixberel.portable.geo;
using Newtonsoft.Json;

namespace com.ixberel.pgcs.FlightPlanManager
{
    public abstract class FlightPlanManagerBase : IFlightPlanManager
    {
        public abstract string GenerateFlightPlanJson(string areaOfInterestName, LatLon takeoff, LatLon land, string gcsVersion, string imagingUserType, double imagingAGL,
            double imagingOverlap);

        public abstract void LoadAreasOfInterest();

        public abstract void SaveAreasOfInterest();

        protected bool run;

        public virtual bool Run
        {
            get { return run;}
            set
            {
                // Setting the current value again does nothing; if loading or saving throws, run
                // keeps its old value and no change is reported.
                if (run != value)
                {
                    if (value)
                    {
                        LoadAreasOfInterest();
                    }
                    else
                    {
                        SaveAreasOfInterest();
                    }
                    run = value;
                    OnRunStateChanged(run);
                }
            }
        }

        public abstract void OnRunStateChanged(bool state);
    }
}
