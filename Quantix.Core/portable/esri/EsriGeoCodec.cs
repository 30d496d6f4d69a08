/*
 * Geocodes one address synchronously: every field is posted, with empty strings for missing parts,
 * together with a token when one can be had, and the first candidate's location becomes the
 * result. Any exception, whether from the network, a non-success status or unexpected JSON, is
 * logged and leads to the NaN position.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using com.ixberel.portable.geo;
using com.ixberel.portable.pgcs;
using Newtonsoft.Json.Linq;

namespace com.ixberel.portable.esri
{
	/// <summary>
	/// Finds the position of a postal address with the ArcGIS geocoding service
	/// (findAddressCandidates). The best candidate wins; an address with no candidate, or no answer
	/// at all, gives a position whose latitude and longitude are NaN.
	/// </summary>
	public class EsriGeoCodec : EsriBase, IGeoCodec
	{
		/// <summary>
		/// Read once, when the type is initialised; the environment variable replaces the default
		/// endpoint.
		/// </summary>
		protected static readonly string URL_FIND_ADDRESS_CANDIDATES = Environment.GetEnvironmentVariable("QUANTIX_ARCGIS_GEOCODE_URL") ??
			VALUE_REFERER_GEOCODING + "/arcgis/rest/services/World/GeocodeServer/findAddressCandidates";
		protected const string KEY_CANDIDATES = "candidates";
		protected const string KEY_LOCATION = "location";

		private readonly HttpClient httpClient = new HttpClient();

		public EsriGeoCodec(IEsriUserCredentials userCredentials) : base(userCredentials)
		{
		}

		public LatLon GetPositionForAddress(string postalCode, string countryCode = null, string region = null, string city = null, string address = null)
		{
			try
			{
				var values = new Dictionary<string, string>
				{
					[KEY_F] = VALUE_JSON,
					[KEY_POSTAL] = postalCode ?? "",
					[KEY_COUNTRY_CODE] = countryCode ?? "",
					[KEY_REGION] = region ?? "",
					[KEY_CITY] = city ?? "",
					[KEY_ADDRESS] = address ?? "",
					[KEY_OUT_FIELDS] = "*",
					[KEY_FOR_STORAGE] = "false"
				};
				// The token is optional; without one the request is sent with no token field.
				var token = ConditionallyGetNewToken(true);
				if (!string.IsNullOrEmpty(token))
				{
					values[KEY_TOKEN] = token;
				}
				// Result blocks the calling thread until the service answers.
				var response = httpClient.PostAsync(URL_FIND_ADDRESS_CANDIDATES, new FormUrlEncodedContent(values)).Result;
				response.EnsureSuccessStatusCode();
				var location = JObject.Parse(response.Content.ReadAsStringAsync().Result)[KEY_CANDIDATES]?.First?[KEY_LOCATION];
				if (location != null)
				{
					// The candidate's y is passed first and its x second.
					return new LatLon((double)location["y"], (double)location["x"]);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogException(e);
			}
			return new LatLon(double.NaN, double.NaN);
		}
	}
}
