// Stand-in for Google Play services location (Android.Gms.Location): the fused location provider and geofencing, fed by the device's GPS position.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.OS;

namespace Android.Gms.Location
{
	public interface ILocationListener
	{
		void OnLocationChanged(global::Android.Locations.Location location);
	}

	public class LocationRequest : Java.Lang.Object
	{
		public const int PriorityHighAccuracy = 100;
		public const int PriorityBalancedPowerAccuracy = 102;

		internal long Interval { get; private set; } = 3600000;
		internal long FastestInterval { get; private set; } = 600000;
		internal int Priority { get; private set; } = PriorityBalancedPowerAccuracy;
		internal float SmallestDisplacement { get; private set; }

		/// <summary>
		/// No range check here: a negative value is kept, where Play services throws
		/// IllegalArgumentException; nor is FastestInterval lowered to a sixth of the interval, as
		/// Play services does while no fastest interval was set.
		/// </summary>
		public LocationRequest SetInterval(long millis)
		{
			Interval = millis;
			return this;
		}

		public LocationRequest SetFastestInterval(long millis)
		{
			FastestInterval = millis;
			return this;
		}

		public LocationRequest SetPriority(int priority)
		{
			Priority = priority;
			return this;
		}

		public LocationRequest SetSmallestDisplacement(float smallestDisplacementMeters)
		{
			SmallestDisplacement = smallestDisplacementMeters;
			return this;
		}
	}

	public interface IFusedLocationProviderApi
	{
		global::Android.Locations.Location GetLastLocation(GoogleApiClient client);

		PendingResult RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener);

		PendingResult RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener);
	}

	public interface IGeofencingApi
	{
		PendingResult AddGeofences(GoogleApiClient client, GeofencingRequest geofencingRequest, PendingIntent pendingIntent);

		PendingResult RemoveGeofences(GoogleApiClient client, IList<string> geofenceRequestIds);
	}

	public static class LocationServices
	{
		public static Api API { get; } = new Api("LocationServices.API");

		public static IFusedLocationProviderApi FusedLocationApi { get; } = new FusedLocationProvider();

		public static IGeofencingApi GeofencingApi { get; } = new Geofencing();
	}

	/// <summary>
	/// The device's position as the fused provider gives it: each new GPS fix goes, on the main
	/// loop, to the listeners that asked for updates, unless it lies nearer than a listener's
	/// smallest displacement to the last fix that listener got.
	/// </summary>
	class FusedLocationProvider : IFusedLocationProviderApi
	{
		readonly Dictionary<ILocationListener, (LocationRequest request, global::Android.Locations.Location last)> listeners =
			new Dictionary<ILocationListener, (LocationRequest, global::Android.Locations.Location)>();

		public FusedLocationProvider()
		{
			DeviceGps.LocationChanged += OnDeviceLocation;
		}

		static void CheckConnected(GoogleApiClient client)
		{
			if (client == null || !client.IsConnected)
				throw new Java.Lang.IllegalStateException("GoogleApiClient is not connected yet.");
		}

		public global::Android.Locations.Location GetLastLocation(GoogleApiClient client)
		{
			CheckConnected(client);
			return DeviceGps.LastLocation;
		}

		/// <summary>
		/// Interval, FastestInterval and Priority of the request are stored but never read: every
		/// GPS fix is passed on, held back only by SmallestDisplacement, where Play services paces
		/// fixes by the intervals and picks its sources by the priority.
		/// </summary>
		public PendingResult RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener)
		{
			CheckConnected(client);
			lock (listeners)
				listeners[listener] = (request, null);
			return new PendingResult(new Status(0, "SUCCESS"));
		}

		public PendingResult RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener)
		{
			CheckConnected(client);
			lock (listeners)
				listeners.Remove(listener);
			return new PendingResult(new Status(0, "SUCCESS"));
		}

		void OnDeviceLocation(global::Android.Locations.Location location)
		{
			{
				List<ILocationListener> due;
				lock (listeners)
				{
					due = listeners.Where(l => l.Value.last == null || DeviceGps.Distance(l.Value.last, location) >= l.Value.request.SmallestDisplacement)
						.Select(l => l.Key).ToList();
					foreach (ILocationListener listener in due)
						listeners[listener] = (listeners[listener].request, location);
				}
				foreach (ILocationListener listener in due)
					listener.OnLocationChanged(location);
			}
		}
	}

	public interface IGeofence
	{
		string RequestId { get; }
	}

	public static class Geofence
	{
		public const int GeofenceTransitionEnter = 1;
		public const int GeofenceTransitionExit = 2;
		public const int GeofenceTransitionDwell = 4;
		public const long NeverExpire = -1;
	}

	/// <summary>A circle to watch and the crossings of it to report.</summary>
	class CircularGeofence : Java.Lang.Object, IGeofence
	{
		public string RequestId { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public float Radius { get; set; }
		public long ExpirationDuration { get; set; } = Geofence.NeverExpire;
		public int TransitionTypes { get; set; }
		public int LoiteringDelay { get; set; }
		/// <summary>
		/// NotificationResponsiveness is kept but the monitor never reads it: crossings are found
		/// at each GPS fix as it comes.
		/// </summary>
		public int NotificationResponsiveness { get; set; }

		public bool Contains(global::Android.Locations.Location location)
		{
			return DeviceGps.Distance(Latitude, Longitude, location.Latitude, location.Longitude) <= Radius;
		}

		public override string ToString() => $"Geofence[CIRCLE id:{RequestId} transitions:{TransitionTypes} {Latitude:F6}, {Longitude:F6} {Radius:F0}m]";
	}

	public class GeofenceBuilder : Java.Lang.Object
	{
		readonly CircularGeofence geofence = new CircularGeofence();

		public GeofenceBuilder SetRequestId(string requestId)
		{
			geofence.RequestId = requestId;
			return this;
		}

		public GeofenceBuilder SetCircularRegion(double latitude, double longitude, float radius)
		{
			geofence.Latitude = latitude;
			geofence.Longitude = longitude;
			geofence.Radius = radius;
			return this;
		}

		public GeofenceBuilder SetExpirationDuration(long durationMillis)
		{
			geofence.ExpirationDuration = durationMillis;
			return this;
		}

		public GeofenceBuilder SetTransitionTypes(int transitionTypes)
		{
			geofence.TransitionTypes = transitionTypes;
			return this;
		}

		public GeofenceBuilder SetLoiteringDelay(int loiteringDelayMs)
		{
			geofence.LoiteringDelay = loiteringDelayMs;
			return this;
		}

		public GeofenceBuilder SetNotificationResponsiveness(int notificationResponsivenessMs)
		{
			geofence.NotificationResponsiveness = notificationResponsivenessMs;
			return this;
		}

		/// <summary>
		/// Only the request id and the transition types are checked, so a builder never given
		/// SetCircularRegion or SetExpirationDuration still builds here (a circle of radius 0 at
		/// 0,0 that never expires), where Play services throws IllegalArgumentException for the
		/// missing region or expiration.
		/// </summary>
		public IGeofence Build()
		{
			if (geofence.RequestId == null)
				throw new Java.Lang.IllegalArgumentException("Request ID not set.");
			if (geofence.TransitionTypes == 0)
				throw new Java.Lang.IllegalArgumentException("Transitions types not set.");
			return new CircularGeofence
			{
				RequestId = geofence.RequestId,
				Latitude = geofence.Latitude,
				Longitude = geofence.Longitude,
				Radius = geofence.Radius,
				ExpirationDuration = geofence.ExpirationDuration,
				TransitionTypes = geofence.TransitionTypes,
				LoiteringDelay = geofence.LoiteringDelay,
				NotificationResponsiveness = geofence.NotificationResponsiveness
			};
		}
	}

	public class GeofencingRequest : Java.Lang.Object
	{
		public const int InitialTriggerEnter = 1;
		public const int InitialTriggerExit = 2;
		public const int InitialTriggerDwell = 4;

		internal List<IGeofence> Geofences { get; } = new List<IGeofence>();

		internal int InitialTrigger { get; private set; } = InitialTriggerEnter | InitialTriggerDwell;

		public class Builder : Java.Lang.Object
		{
			readonly GeofencingRequest request = new GeofencingRequest();

			public Builder SetInitialTrigger(int initialTrigger)
			{
				request.InitialTrigger = initialTrigger;
				return this;
			}

			public Builder AddGeofences(IList<IGeofence> geofences)
			{
				request.Geofences.AddRange(geofences);
				return this;
			}

			public GeofencingRequest Build()
			{
				if (request.Geofences.Count == 0)
					throw new Java.Lang.IllegalArgumentException("No geofence has been added to this request.");
				return request;
			}
		}
	}

	/// <summary>
	/// The device's geofence monitor: with each GPS fix it finds the watched circles entered and
	/// left, and a stay inside past a circle's loitering delay, and sends those its geofence asked
	/// for to the geofence's PendingIntent, the event in the intent's extras.
	/// </summary>
	class Geofencing : IGeofencingApi
	{
		internal const string ExtraTransition = "com.google.android.location.intent.extra.transition";
		internal const string ExtraGeofenceIds = "com.google.android.location.intent.extra.geofence_list";
		internal const string ExtraLatitude = "com.google.android.location.intent.extra.latitude";
		internal const string ExtraLongitude = "com.google.android.location.intent.extra.longitude";
		internal const string ExtraAccuracy = "com.google.android.location.intent.extra.accuracy";
		internal const string ExtraTime = "com.google.android.location.intent.extra.time";

		class Watch
		{
			public CircularGeofence Geofence;
			public PendingIntent Intent;
			public DateTime Added;
			public DateTime? InsideSince;
			public bool DwellSent;
		}

		static readonly Dictionary<string, Watch> watches = new Dictionary<string, Watch>();

		internal static CircularGeofence Find(string requestId)
		{
			lock (watches)
				return watches.TryGetValue(requestId, out Watch watch) ? watch.Geofence : null;
		}

		public Geofencing()
		{
			DeviceGps.LocationChanged += location => Check(location, 0);
		}

		/// <summary>
		/// A connected client always gets a success status here, with no cap on how many geofences
		/// are watched and no check of permission or location settings, where Play services answers
		/// with an error status instead, for example for more than 100 geofences an app.
		/// </summary>
		public PendingResult AddGeofences(GoogleApiClient client, GeofencingRequest geofencingRequest, PendingIntent pendingIntent)
		{
			if (client == null || !client.IsConnected)
				throw new Java.Lang.IllegalStateException("GoogleApiClient is not connected yet.");
			global::Android.Locations.Location here = DeviceGps.LastLocation;
			lock (watches)
			{
				foreach (CircularGeofence geofence in geofencingRequest.Geofences.Cast<CircularGeofence>())
				{
					bool inside = here != null && geofence.Contains(here);
					watches[geofence.RequestId] = new Watch
					{
						Geofence = geofence,
						Intent = pendingIntent,
						Added = DateTime.UtcNow,
						InsideSince = inside ? DateTime.UtcNow : (DateTime?)null,
					};
				}
			}
			if (here != null)
				new Handler(Looper.MainLooper).Post(() => Check(here, geofencingRequest.InitialTrigger, geofencingRequest.Geofences.Select(g => g.RequestId).ToList()));
			return new PendingResult(new Status(0, "SUCCESS"));
		}

		public PendingResult RemoveGeofences(GoogleApiClient client, IList<string> geofenceRequestIds)
		{
			// Unlike AddGeofences here and calls through a Play services client, which throw
			// IllegalStateException while the client is not connected, this accepts any client,
			// null included.
			lock (watches)
				foreach (string id in geofenceRequestIds)
					watches.Remove(id);
			return new PendingResult(new Status(0, "SUCCESS"));
		}

		// initialTrigger: for the geofences just added, the transitions to report if the device is already inside.
		void Check(global::Android.Locations.Location location, int initialTrigger, IList<string> added = null)
		{
			var events = new List<(Watch watch, int transition)>();
			DateTime now = DateTime.UtcNow;
			lock (watches)
			{
				foreach (Watch watch in watches.Values.ToList())
				{
					CircularGeofence geofence = watch.Geofence;
					if (geofence.ExpirationDuration >= 0 && now - watch.Added > TimeSpan.FromMilliseconds(geofence.ExpirationDuration))
					{
						watches.Remove(geofence.RequestId);
						continue;
					}
					bool inside = geofence.Contains(location);
					if (added != null)
					{
						if (!added.Contains(geofence.RequestId) || !inside)
							continue;
						if ((initialTrigger & GeofencingRequest.InitialTriggerEnter) != 0)
							events.Add((watch, Geofence.GeofenceTransitionEnter));
						if ((initialTrigger & GeofencingRequest.InitialTriggerDwell) != 0)
						{
							events.Add((watch, Geofence.GeofenceTransitionDwell));
							watch.DwellSent = true;
						}
						continue;
					}
					if (inside && watch.InsideSince == null)
					{
						watch.InsideSince = now;
						watch.DwellSent = false;
						events.Add((watch, Geofence.GeofenceTransitionEnter));
					}
					else if (!inside && watch.InsideSince != null)
					{
						watch.InsideSince = null;
						events.Add((watch, Geofence.GeofenceTransitionExit));
					}
					if (inside && !watch.DwellSent && now - watch.InsideSince.Value >= TimeSpan.FromMilliseconds(geofence.LoiteringDelay))
					{
						watch.DwellSent = true;
						events.Add((watch, Geofence.GeofenceTransitionDwell));
					}
				}
			}
			foreach (var (watch, transition) in events.Where(e => e.transition == Geofence.GeofenceTransitionEnter || added != null))
			{
				if ((watch.Geofence.TransitionTypes & Geofence.GeofenceTransitionDwell) != 0 && !watch.DwellSent)
					new Handler(Looper.MainLooper).PostDelayed(() => { if (DeviceGps.LastLocation != null) Check(DeviceGps.LastLocation, 0); }, watch.Geofence.LoiteringDelay);
			}
			foreach (var group in events.Where(e => (e.watch.Geofence.TransitionTypes & e.transition) != 0).GroupBy(e => (e.watch.Intent, e.transition)))
			{
				var fillIn = new Intent();
				fillIn.PutExtra(ExtraTransition, group.Key.transition);
				fillIn.PutExtra(ExtraGeofenceIds, group.Select(e => e.watch.Geofence.RequestId).ToArray());
				fillIn.PutExtra(ExtraLatitude, location.Latitude);
				fillIn.PutExtra(ExtraLongitude, location.Longitude);
				fillIn.PutExtra(ExtraAccuracy, location.Accuracy);
				fillIn.PutExtra(ExtraTime, location.Time);
				group.Key.Intent.Send(fillIn);
			}
		}
	}

	/// <summary>A geofence crossing, read from the intent the geofence monitor sent.</summary>
	public class GeofencingEvent : Java.Lang.Object
	{
		public static GeofencingEvent FromIntent(Intent intent)
		{
			if (intent == null || !intent.HasExtra(Geofencing.ExtraTransition))
				return null;
			string[] ids = intent.GetStringArrayExtra(Geofencing.ExtraGeofenceIds) ?? new string[0];
			return new GeofencingEvent
			{
				GeofenceTransition = intent.GetIntExtra(Geofencing.ExtraTransition, -1),
				TriggeringGeofences = ids.Select(id => (IGeofence)(Geofencing.Find(id) ?? new CircularGeofence { RequestId = id })).ToList(),
				TriggeringLocation = new global::Android.Locations.Location("fused")
				{
					Latitude = intent.Extras.GetDouble(Geofencing.ExtraLatitude),
					Longitude = intent.Extras.GetDouble(Geofencing.ExtraLongitude),
					Accuracy = intent.Extras.GetFloat(Geofencing.ExtraAccuracy),
					Time = intent.GetLongExtra(Geofencing.ExtraTime, 0),
				},
			};
		}

		/// <summary>
		/// ErrorCode is never set, so HasError is always false here, where a real event can carry
		/// an error code, for example when geofencing is not available.
		/// </summary>
		public bool HasError => ErrorCode != 0;

		public int ErrorCode { get; private set; }

		public int GeofenceTransition { get; private set; }

		public IList<IGeofence> TriggeringGeofences { get; private set; }

		public global::Android.Locations.Location TriggeringLocation { get; private set; }
	}
}

namespace Android.Gms.Location
{
	/// <summary>The device's GPS as Play services read it: the fixes the device's LocationManager gives, on the main loop.</summary>
	static class DeviceGps
	{
		static readonly global::Android.Locations.LocationManager manager = new global::Android.Locations.LocationManager();
		static Listener listener;
		static event Action<global::Android.Locations.Location> changed;

		public static global::Android.Locations.Location LastLocation => manager.GetLastKnownLocation("fused");

		public static event Action<global::Android.Locations.Location> LocationChanged
		{
			add
			{
				lock (manager)
				{
					if (listener == null)
					{
						listener = new Listener();
						new Handler(Looper.MainLooper).Post(() => manager.RequestLocationUpdates(global::Android.Locations.LocationManager.GpsProvider, 0, 0, listener));
					}
					changed += value;
				}
			}
			remove
			{
				lock (manager)
					changed -= value;
			}
		}

		/// <summary>Metres between two positions on a sphere of the earth's mean radius.</summary>
		public static double Distance(double latitude1, double longitude1, double latitude2, double longitude2)
		{
			const double EarthRadius = 6371008.8;
			double f1 = latitude1 * Math.PI / 180, f2 = latitude2 * Math.PI / 180;
			double df = f2 - f1, dl = (longitude2 - longitude1) * Math.PI / 180;
			double a = Math.Sin(df / 2) * Math.Sin(df / 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
			return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
		}

		public static double Distance(global::Android.Locations.Location from, global::Android.Locations.Location to) =>
			Distance(from.Latitude, from.Longitude, to.Latitude, to.Longitude);

		class Listener : Java.Lang.Object, global::Android.Locations.ILocationListener
		{
			public void OnLocationChanged(global::Android.Locations.Location location)
			{
				var fix = new global::Android.Locations.Location(location) { Provider = "fused" };
				changed?.Invoke(fix);
			}

			public void OnProviderDisabled(string provider)
			{
			}

			public void OnProviderEnabled(string provider)
			{
			}

			public void OnStatusChanged(string provider, global::Android.Locations.Availability status, Bundle extras)
			{
			}
		}
	}
}
