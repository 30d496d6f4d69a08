using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace com.ixberel.portable.esri
{
	/// <summary>
	/// Base for service clients. All instances built from the same user name and password share one
	/// Credentials entry, so a token is fetched once per account.
	/// </summary>
	public abstract class EsriBase : EsriKeys
	{
		protected const int RETRIES_MAX = 3;
		protected const string F0 = "F0";

		/// <summary>
		/// Static, so one lock serializes token renewal across all instances and all accounts.
		/// </summary>
		private static readonly object tokenLock = new object();

		private static readonly ConcurrentDictionary<int, Credentials> allCredentials =
			new ConcurrentDictionary<int, Credentials>();

		private readonly int key;

		protected GlobalMercator globalMercator;

		protected string token;


		protected EsriBase(IEsriUserCredentials userCredentials)
		{
			globalMercator = new GlobalMercator();
			key = Credentials.GetKey(userCredentials);
			// If two constructors race past this check, TryAdd keeps the first entry and the
			// second Credentials is discarded.
			if (!allCredentials.ContainsKey(key))
			{
				var credentials = new Credentials(userCredentials);
				allCredentials.TryAdd(key, credentials);
			}
			token = null;
		}

		/// <summary>
		/// Returns the cached token while it is unexpired. Once it expires it is cleared, so an
		/// offline caller gets null until a renewal succeeds.
		/// </summary>
		protected string ConditionallyGetNewToken(bool hasInternetAccess)
		{
			lock (tokenLock)
			{
				Credentials credentials;
				if (allCredentials.TryGetValue(key, out credentials))
				{
					token = credentials.ConditionallyGetNewToken(hasInternetAccess);
				}

				return token;
			}
		}

		/// <summary>
		/// Item1..Item4 are north, south, east and west. The output order is west, south, east,
		/// north in meters (xmin,ymin,xmax,ymax), and F0 rounds each value to whole meters.
		/// </summary>
		protected string GetNorthSouthEastWestUrlEncoded(Tuple<double, double, double, double> northSouthEastWest,
			char separator = ',')
		{
			var northWest = globalMercator.ConvertLatLonEpsg4326ToEpsg900913(northSouthEastWest.Item2, northSouthEastWest.Item4);
			var southEast = globalMercator.ConvertLatLonEpsg4326ToEpsg900913(northSouthEastWest.Item1, northSouthEastWest.Item3);
			return northWest.X.ToString(F0) + separator + northWest.Y.ToString(F0) + separator + southEast.X.ToString(F0) + separator + southEast.Y.ToString(F0);
		}

		/// <summary>
		/// Equal boxes give equal ids. Distinct boxes can still share an id, because it is a 32-bit
		/// hash.
		/// </summary>
		protected string GetIdForBoundingBox(Tuple<double, double, double, double> northSouthEastWest)
		{
			return (northSouthEastWest.Item1.ToString() + northSouthEastWest.Item2.ToString() + northSouthEastWest.Item3 + northSouthEastWest.Item4)
				.GetHashCode().ToString();
		}

		/// <summary>
		///     Implements a token management system for ESRI.
		///     This class is necessary because tokens are only good for 2 hours, and apps
		///     using the ESRI tile service need to have thier tokens renewed.
		///     Normally the app works offline and we have no knowledge of the connection status
		///     to the ESRI web server.
		///     Once tokens obtained, we track the expiration date and determine when a new token is needed.
		///     New tokens can be acquired only when there is a data connection, so when a new token is required
		///     yet the connection is not present, then we return the expired token and carry on.
		///     Once the connection is restored we get a new token.
		/// </summary>
		internal class Credentials
		{
			private readonly GlobalMercator globalMercator;

			public Credentials(IEsriUserCredentials userCredentials)
			{
				UserCredentials = userCredentials;
				// Starting at now makes the first call count as expired, so it fetches a token.
				ExpirationDate = DateTime.UtcNow;
				Expires = null;
				Token = null;
				globalMercator = new GlobalMercator();
			}

			public IEsriUserCredentials UserCredentials { get; }
			public string Expires { get; private set; }
			public DateTime ExpirationDate { get; private set; }
			public string Token { get; private set; }

			public static int GetKey(IEsriUserCredentials userCredentials)
			{
				// Name and password are concatenated before hashing, so "ab"+"c" and "a"+"bc"
				// share one key.
				return (userCredentials.UserName + userCredentials.Password).GetHashCode();
			}

			public string ConditionallyGetNewToken(bool hasInternetAccess)
			{
				// An unexpired token is returned without touching the network.
				if (TokenIsExpired())
				{
					Token = null;
					if (hasInternetAccess)
					{
						GetNewToken();
					}
				}
				return Token;
			}

			protected bool TokenIsExpired()
			{
				return DateTime.UtcNow >= ExpirationDate;
			}

			protected bool GetNewToken()
			{
				// Reset first, so a failed renewal leaves Token null and expiry at now, and the
				// next call tries again.
				Token = null;
				Expires = null;
				ExpirationDate = DateTime.UtcNow;
				// The loop breaks only on a response carrying an expires value, so there are at
				// most three posts.
				for (var i = 0; i < RETRIES_MAX; i++) // unreliable connection obtaining new token, so retry a number times
				{
					// StartNew with an async lambda yields Task<Task<string>>, so .Result.Result
					// blocks for the inner string.
					var result = Task.Factory.StartNew(async () =>
					{
						try
						{
							var values = new[]
							{
								new KeyValuePair<string, string>(KEY_F, VALUE_JSON),
								new KeyValuePair<string, string>(KEY_USERNAME, UserCredentials.UserName),
								new KeyValuePair<string, string>(KEY_PASSWORD, UserCredentials.Password),
								new KeyValuePair<string, string>(KEY_REFERER, VALUE_REFERER)
							};
							var formData = new FormUrlEncodedContent(values);
							var http = new HttpClient();
							using (var request = new HttpRequestMessage())
							{
								request.Method = HttpMethod.Post;
								request.RequestUri = new Uri(URL_GENERATE_TOKEN);
								request.Content = formData;
								var response = await http.SendAsync(request);
								response.EnsureSuccessStatusCode();
								return await response.Content.ReadAsStringAsync();
							}
						}
						catch (Exception)
						{
							// ignored
						}
						// Any exception, including a non-success status, ends up here and counts
						// as a failed attempt.
						return null;

					}).Result.Result;

					if (!string.IsNullOrEmpty(result))
					{
						var tokenJson = JObject.Parse(result);
						Token = tokenJson[KEY_TOKEN]?.ToString();
						Expires = tokenJson[KEY_EXPIRES_EPOCH]?.ToString();
						if (!string.IsNullOrEmpty(Expires))
						{
							// expires is in epoch milliseconds UTC, e.g. 7200000 gives 1970-01-01
							// 02:00Z. A non-numeric value throws out of this method, because the
							// parse sits outside the try.
							ExpirationDate = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc);
							ExpirationDate = ExpirationDate.AddMilliseconds(long.Parse(Expires));
							break;
						}
					}
				}
				// True only when the token, the expiry and a future expiration date are all
				// present.
				return !string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(Expires) && ExpirationDate > DateTime.UtcNow;
			}

			protected bool UserCredentialsAreSet()
			{
				return !string.IsNullOrEmpty(UserCredentials.UserName) && !string.IsNullOrEmpty(UserCredentials.Password);
			}
		}
	}
}
