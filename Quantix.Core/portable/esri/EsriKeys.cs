/*
 * Holds the form field names, fixed values and service address used for ArcGIS requests. EsriBase
 * inherits these members, so its token request and response parsing use the names directly. Its
 * credentials post KEY_F with VALUE_JSON, the user name, the password and KEY_REFERER with
 * VALUE_REFERER.
 */
using System;

namespace com.ixberel.portable.esri
{
	public abstract class EsriKeys
	{
		/// <summary>
		/// This is set once, when the type is first initialized. If QUANTIX_ARCGIS_TOKEN_URL is
		/// unset, the public generateToken address is used. Changing the variable later in the
		/// process has no effect.
		/// </summary>
		protected static readonly string URL_GENERATE_TOKEN = Environment.GetEnvironmentVariable("QUANTIX_ARCGIS_TOKEN_URL") ?? "https://www.arcgis.com/sharing/rest/generateToken";
		protected const string KEY_F = "f";
		protected const string VALUE_JSON = "json";
		protected const string KEY_USERNAME = "username";
		protected const string KEY_PASSWORD = "password";
		protected const string KEY_CLIENT = "client";
		protected const string KEY_REFERER = "referer";
		protected const string VALUE_REFERER = "https://www.arcgis.com/";
		protected const string VALUE_REFERER_GEOCODING = "https://www.geocode.arcgis.com";
		protected const string KEY_IP = "ip";
		protected const string KEY_EXPIRATION = "expiration";
		protected const string VALUE_EXPIRATION_TIME_MINUTES = "120";
		/// <summary>
		/// These are the fields read from the token response JSON. The expires value is parsed as a
		/// long count of milliseconds added to 1970-01-01 UTC, so a non-numeric value makes
		/// long.Parse throw.
		/// </summary>
		protected const string KEY_TOKEN = "token";
		protected const string KEY_EXPIRES_EPOCH = "expires";

		/// <summary>
		/// These are the field names for image export, bounding box and spatial reference
		/// parameters.
		/// </summary>
		protected const string KEY_EXPORT_EXTENT = "exportExtent";
		protected const string KEY_EXPORT_EXTENT_XMIN = "xmin";
		protected const string KEY_EXPORT_EXTENT_YMIN = "ymin";
		protected const string KEY_EXPORT_EXTENT_XMAX = "xmax";
		protected const string KEY_EXPORT_EXTENT_YMAX = "ymax";
		protected const string KEY_BBOX = "bbox";
		protected const string KEY_SIZE = "size";
		protected const string KEY_IMAGESR = "imageSR";
		protected const string KEY_BBOXSR = "bboxSR";
		protected const string KEY_TIME = "time";
		protected const string KEY_FORMAT = "format";
		protected const string KEY_PIXEL_TYPE = "pixelType";
		protected const string KEY_NO_DATA = "noData";
		protected const string KEY_NO_DATA_INTERPRETATION = "noDataInterpretation";
		protected const string INTERPOLATION = "interpolation";
		protected const string COMPRESSION_QUALITY = "compressionQuality";
		protected const string BAND_IDS = "bandIds";
		protected const string MOSAIC_RULE = "mosaicRule";
		protected const string RENDERING_RULE = "renderingRule";
		protected const string VALUE_IMAGE = "image";
		protected const string VALUE_PNG = "png";
		protected const string VALUE_PNG32 = "png32";
		protected const string VALUE_PIXEL_TYPE = "pixelType";
		/// <summary>
		/// These are the field names for address parts and output options.
		/// </summary>
		protected const string KEY_POSTAL = "postal";
		protected const string KEY_REGION = "region";
		protected const string KEY_COUNTRY_CODE = "countryCode";
		protected const string KEY_CITY = "city";
		protected const string KEY_ADDRESS = "address";
		protected const string KEY_OUT_FIELDS = "outFields";
		protected const string KEY_FOR_STORAGE = "forStorage";

	}
}
