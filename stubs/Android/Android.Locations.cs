// Stands in for Android.Locations: the GPS fed by the host (Host.Location), its providers, and the listeners it calls on their looper.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Runtime;

namespace Android.Locations
{
	/// <summary>
	/// Keeps location requests in one static list shared by every LocationManager; Deliver copies
	/// each fix per request and posts it to that request's looper. Unlike Android, no location
	/// permission is checked.
	/// </summary>
	public enum Accuracy { NoRequirement = 0, Fine = 1, Coarse = 2 }
	public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }
		public Location(Location l)
		{
			Provider = l.Provider; Latitude = l.Latitude; Longitude = l.Longitude; Altitude = l.Altitude;
			Accuracy = l.Accuracy; Time = l.Time; IsFromMockProvider = l.IsFromMockProvider;
		}
		public string Provider { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public float Accuracy { get; set; }
		// Milliseconds since 1970 UTC.
		public long Time { get; set; }
		public bool IsFromMockProvider { get; set; }
		public override string ToString() => FormattableString.Invariant($"Location[{Provider} {Latitude:F6},{Longitude:F6} acc={Accuracy}]");
	}

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
	}

	public interface ILocationListener : IJavaObject
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras);
	}

	// GPS and network are on; a host's Host.Location is the fix both report, delivered to the listeners on their loopers.
	public sealed class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		public const string PassiveProvider = "passive";

		sealed class Request { public ILocationListener Listener; public Looper Looper; public bool Once; public string Provider; }
		static readonly List<Request> requests = new List<Request>();

		public IList<string> GetProviders(bool enabledOnly) => new List<string> { GpsProvider, NetworkProvider, PassiveProvider };
		public bool IsProviderEnabled(string provider) => provider == GpsProvider || provider == NetworkProvider || provider == PassiveProvider;
		public string GetBestProvider(Criteria criteria, bool enabledOnly) => criteria?.Accuracy == Accuracy.Coarse ? NetworkProvider : GpsProvider;

		public Location GetLastKnownLocation(string provider) => Host.Location is Location l ? new Location(l) { Provider = provider } : null;

		/// <summary>
		/// minTime and minDistance are ignored here, so every delivered fix reaches the listener;
		/// Android throttles updates by them.
		/// </summary>
		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener) =>
			Add(new Request { Listener = listener, Looper = Looper.MyLooper() ?? Looper.MainLooper, Provider = provider });

		public void RequestSingleUpdate(Criteria criteria, ILocationListener listener, Looper looper) =>
			Add(new Request { Listener = listener, Looper = looper ?? Looper.MainLooper, Once = true, Provider = GetBestProvider(criteria, true) });

		public void RemoveUpdates(ILocationListener listener) { lock (requests) requests.RemoveAll(r => r.Listener == listener); }

		static void Add(Request r)
		{
			lock (requests) requests.Add(r);
		}

		// Hands a new fix to every listener; single-update requests end with it.
		internal static void Deliver(Location fix)
		{
			if (fix == null) return;
			List<Request> now;
			lock (requests)
			{
				now = requests.ToList();
				requests.RemoveAll(r => r.Once);
			}
			foreach (var r in now)
			{
				var l = new Location(fix) { Provider = r.Provider ?? fix.Provider };
				r.Looper.Post(() => r.Listener.OnLocationChanged(l), 0);
			}
		}
	}
}
