/*
 * Exception raised by the route checks. It carries a MissionErrorType and, for collisions, the
 * offending locations; latLons stays null when none are passed.
 */
using com.ixberel.portable.geo;
using System;
using System.Collections.Generic;

namespace com.ixberel.pgcs.Quantix
{
    internal class MissionError : Exception
    {
        public MissionErrorType type;
        public List<LatLon> latLons;

        public MissionError(MissionErrorType error_type, string message, List<LatLon> lat_lons = null) : base(message)
        {
            type = error_type;
            latLons = lat_lons;
        }
    }
}
