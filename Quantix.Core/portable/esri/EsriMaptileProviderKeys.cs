/*
 * Holds the fixed strings and numbers the provider code shares. These are field names and values
 * for the token, export and job calls, URL pieces that the URL builders and
 * ConditionallySetDependentUrls join, and the provider names. The three service URL prefixes are
 * read once from environment variables when the type initializes, with fixed defaults otherwise.
 */
using System;

namespace com.ixberel.portable.esri
{ 
    public class EsriMaptileProviderKeys
    {
        //
        //  Specific
        //
        public const string KEY_TOTAL_SIZE = "totalSize";
        public const string KEY_TOTAL_TILES_TO_EXPORT = "totalTilesToExport";
        public const string KEY_ERROR = "error";
        public const string KEY_VALUE = "value";
        public const int DOWNLOAD_MAX_COUNT_FOR_TPK = 100000;

        //
        //  URLs
        //
        public const string URL_OVERLAY_MANAGER_PREFIX = "/av.pgcs.overlays/api/tiles/arcgis/";
        /// <summary>
        /// Static readonly rather than const because the value comes from the environment at type
        /// initialization; changing the variable later has no effect in a running process. The
        /// prefix above is the root of every local path, with the map name and a slash appended by
        /// GetOverlayManagerBaseUrl.
        /// </summary>
        public static readonly string URL_GENERATE_TOKEN = Environment.GetEnvironmentVariable("QUANTIX_ARCGIS_TOKEN_URL") ?? "https://www.arcgis.com/sharing/rest/generateToken";
        /// <summary>
        /// Also the default DownloadBoundingBoxBaseUrl set in the provider constructor, and the
        /// start of the export and estimate URLs.
        /// </summary>
        public static readonly string URL_PREFIX_TILED_BASEMAPS_PACKAGE_DOWNLOAD = Environment.GetEnvironmentVariable("QUANTIX_ARCGIS_EXPORT_URL") ?? "https://tiledbasemaps.arcgis.com/arcgis/rest/services/";
        public const string URL_SUFFIX_MAPSERVER = "MapServer";
        public const string URL_SUFFIX_VECTORTILESERVER = "VectorTileServer";
        public const string URL_SUFFIX_EXPORT_TILES = "/exportTiles";
        public const string URL_SUFFIX_DOWNLOADS = "downloads";
        public const string URL_SUFFIX_ESTIMATE_EXPORT_TILES_SIZE = "/estimateExportTilesSize";
        /// <summary>
        /// Ends the base URL built by GetSingleTileDownloadBaseUrl.
        /// </summary>
        public const string URL_SUFFIX_DOWNLOAD_SINGLE_TILE = "/tile/";
        public static readonly string URL_PREFIX_DOWNLOAD_SINGLE_TILE = Environment.GetEnvironmentVariable("QUANTIX_ARCGIS_TILE_URL") ?? "https://services.arcgisonline.com/ArcGIS/rest/services/";
        public const string URL_SUFFIX_JOBS = "/jobs/";
        /// <summary>
        /// File name appended to LocalhostUrl for the persisted list of package providers.
        /// </summary>
        public const string URL_SUFFIX_TPK_MAPTILE_PROVIDER_JSON_FILE = "tpkProviders.json";
        public const string URL_SUFFIX_TPK = "tpk";

        //
        //  Provider
        //
        public const string PROVIDER_ESRI_WORLD_IMAGERY = "esri world imagery";
        public const string PROVIDER_ESRI_WORLD_BOUNDARIES_AND_PLACES = "esri world boundaries and places";
        public const string PROVIDER_ESRI_WORLD_STREETS = "esri world streets";

        //
        //  Token
        //
        public const string KEY_F = "f";
        /// <summary>
        /// Together with the "f" key, asks the token endpoint for a JSON reply, which GetNewToken
        /// parses.
        /// </summary>
        public const string VALUE_JSON = "json";
        public const string KEY_USERNAME = "username";
        public const string KEY_PASSWORD = "password";
        public const string KEY_CLIENT = "client";
        public const string KEY_REFERER = "referer";
        public const string VALUE_REFERER = "https://www.arcgis.com/";
        public const string KEY_IP = "ip";
        public const string KEY_EXPIRATION = "expiration";
        public const string VALUE_EXPIRATION_TIME_MINUTES = "120"; // Lifetime of the token to issue (in minutes)
        public const string KEY_TOKEN = "token";
        /// <summary>
        /// GetNewToken reads this value as milliseconds since the Unix epoch.
        /// </summary>
        public const string KEY_EXPIRES_EPOCH = "expires";

        //
        //  Export Tiles
        //
        public const string KEY_TILE_PACKAGE = "tilePackage";
        public const string KEY_EXPORT_EXTENT = "exportExtent";
        public const string KEY_EXPORT_EXTENT_XMIN = "xmin";
        public const string KEY_EXPORT_EXTENT_YMIN = "ymin";
        public const string KEY_EXPORT_EXTENT_XMAX = "xmax";
        public const string KEY_EXPORT_EXTENT_YMAX = "ymax";
        public const string KEY_OPTIMIZE_TILES_FOR_SIZE = "optimizeTilesForSize";
        public const string KEY_COMPRESSION_QUALITY = "compressionQuality";
        public const string KEY_EXPORT_BY = "exportBy";
        public const string VALUE_EXPORT_BY_LEVELID = "LevelID";
        public const string VALUE_EXPORT_BY_RESOLUTION = "Resolution";
        public const string VALUE_EXPORT_BY_SCALE = "Scale";
        public const string KEY_LEVELS = "levels";
        /// <summary>
        /// Levels zero through eighteen inclusive.
        /// </summary>
        public const string VALUE_LEVELS = "0-18";

        //
        //  JSON Object Type Names
        //
        public const string KEY_AREA_OF_INTEREST = "areaOfInterest";
        public const string KEY_JOBID = "jobId";
        public const string KEY_JOB_STATUS = "jobStatus";
        public const string VALUE_JOB_STATUS_SUBMITTED = "esriJobSubmitted";
        public const string VALUE_JOB_STATUS_SUCCEEDED = "esriJobSucceeded";
        public const string KEY_JOB_STATUS_OUT_SERVICE_URL = "out_service_url";
        public const string KEY_JOB_STATUS_RESULTS = "results";
        /// <summary>
        /// Root key of the persisted provider list, written by SaveTpkProviders and read by
        /// LoadTpkProviders.
        /// </summary>
        public const string KEY_TPK_MAPTILE_PROVIDERS = "tpk_maptile_providers";

        //
        //  Convert between coordinate systems
        //
        public const string KEY_WKID = "wkid";
        /// <summary>
        /// EPSG code for WGS84 longitude and latitude.
        /// </summary>
        public const string VALUE_WKID_4326 = "4326";

        /// <summary>
        /// Standard .NET numeric format string for fixed-point with no decimal places, so 2.6
        /// formats as "3".
        /// </summary>
        public const string F0 = "F0";
    }
}
