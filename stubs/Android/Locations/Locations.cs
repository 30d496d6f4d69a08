// Stand-in for Mono.Android: Android.Locations. The one provider, "gps", gives the fix of the setting
// QUANTIX_LOCATION ("latitude,longitude" in degrees) to each listener, on the UI thread, whenever the
// setting changes (checked every minTime ms); with no setting there is no fix.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;

namespace Android.Locations
{
	public enum Accuracy
	{
		Fine = 1
	}

	public enum Availability
	{
		Available = 2
	}

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
	}

	public interface ILocationListener
	{
		void OnLocationChanged(Location location);

		void OnProviderDisabled(string provider);

		void OnProviderEnabled(string provider);

		void OnStatusChanged(string provider, Availability status, Bundle extras);
	}

	public class Location : Java.Lang.Object
	{
		public Location(string provider)
		{
		}

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		/// <summary>
		/// The initial great-circle bearing to dest, in degrees east of true north (-180 to 180).
		/// </summary>
		public float BearingTo(Location dest)
		{
			double lat1 = Latitude * Math.PI / 180, lat2 = dest.Latitude * Math.PI / 180;
			double dLon = (dest.Longitude - Longitude) * Math.PI / 180;
			return (float)(Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon)) * 180 / Math.PI);
		}
	}

	public sealed class LocationManager : Java.Lang.Object
	{
		internal static readonly LocationManager Instance = new LocationManager();
		private readonly List<KeyValuePair<ILocationListener, Timer>> updates = new List<KeyValuePair<ILocationListener, Timer>>();

		public IList<string> GetProviders(Criteria criteria, bool enabledOnly)
		{
			return new List<string> { "gps" };
		}

		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
		{
			double[] last = null;
			var timer = new Timer(state =>
			{
				var fix = StandIn.Numbers("QUANTIX_LOCATION", 2);
				if (fix != null && (last == null || !fix.SequenceEqual(last)))
				{
					last = fix;
					Looper.MainLooper.Post(() => listener.OnLocationChanged(new Location(provider) { Latitude = fix[0], Longitude = fix[1] }));
				}
			}, null, 0, Math.Max(minTime, 10));
			lock (updates) updates.Add(new KeyValuePair<ILocationListener, Timer>(listener, timer));
		}

		public void RemoveUpdates(ILocationListener listener)
		{
			lock (updates)
			{
				foreach (var update in updates.Where(update => update.Key == listener))
				{
					update.Value.Dispose();
				}
				updates.RemoveAll(update => update.Key == listener);
			}
		}
	}
}
