using System;
using System.Security.Cryptography;
using System.Text;

namespace com.ixberel.portable.mef
{
    /// <summary>
    /// Shared key names and provider names used by both the manager and the providers, so the JSON
    /// written by one matches the JSON read by the other.
    /// </summary>
    public abstract class MaptileProviderKeys
    {
        public const string BASE_URL_KEY = "base_url";
        public const string DOWNLOAD_SINGLE_TILE_URL_KEY = "download_single_tile_url";
        public const string DOWNLOAD_BOUNDING_BOX_TILE_URL_KEY = "download_bounding_box_tile_url";
        public const string PROVIDER_NAME_KEY = "display_name";
        public const string EXTENSION_KEY = "extension";
        public const string MAX_ZOOM_KEY = "max_zoom";
        public const string ATTRIBUTION_KEY = "attribution";
        public const string TILE_SIZE_KEY = "tile_size";
        public const string WKID_KEY = "wkid";
        /// <summary>
        /// Default spatial reference id given to every provider by the base constructor.
        /// </summary>
        public const string WKID_84_MERCATOR_SPHERE = "3857";
        public const string TILE_PROVIDERS_KEY = "tile_providers";
        public const string PROVIDER_MAPTILER = "MapTiler";
        public const string PROVIDER_OPEN_STREET_MAPS = "Open Street Maps";

        /// <summary>
        /// The id is a 32-bit hash of the four values joined with no separator, so distinct boxes
        /// can give the same id, and the result depends on the current culture's number format. The
        /// hash (MD5) is the same in every run, as the saved package lists need.
        /// </summary>
        public string GetIdForBoundingBox(Tuple<double, double, double, double> northSouthEastWest)
        {
            string id = BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(northSouthEastWest.Item1.ToString() + northSouthEastWest.Item2.ToString() + northSouthEastWest.Item3.ToString() + northSouthEastWest.Item4.ToString())), 0).ToString();

            return id;
        }
    }
}
