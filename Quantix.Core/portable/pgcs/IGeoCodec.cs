/*
 * Contract for geocoding: maps a postal code plus optional country, region, city and address to a
 * LatLon.
 */
using com.ixberel.portable.geo;

namespace com.ixberel.portable.pgcs
{
    public interface IGeoCodec
    {
        /// <summary>
        /// Get position for adress
        /// </summary>
        LatLon GetPositionForAddress(string postalCode, string countryCode = null, string region = null, string city = null, string address = null);
    }
}
