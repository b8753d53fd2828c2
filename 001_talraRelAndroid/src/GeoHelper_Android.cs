/*
 * Provides two Android implementations of IGeolocator, and registers GeoHelper_Android with the
 * Xamarin.Forms DependencyService so shared code can get a Geolocator_Android from it.
 * Geolocator_Android uses the platform LocationManager, while Geolocator_Android2 takes streaming
 * updates from the Play services fused provider through the GoogleApiClient held by MainActivity.
 * One-shot GetPositionAsync calls in both classes request a single update, park a
 * TaskCompletionSource in a pending list, and post a main-looper timer that completes it with
 * null. Whichever location callback arrives first completes every pending request and empties the
 * list. Each fix also passes through CheckGeoCheating, which looks for signs of mock locations at
 * most once per five minutes and reports a reason through App.Api.LogCheat.
 */
using System;
using Android.Locations;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Content.PM;
using Android.Gms.Common.Apis;
using Android.Runtime;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.GeoHelper_Android))]
namespace talraRel.Android
{
    /// <summary>
    /// Each GetGeolocator call builds a new Geolocator_Android, so listening state and pending
    /// requests are not shared between callers.
    /// </summary>
    public class GeoHelper_Android : IGeoHelper
    {
        public IGeolocator GetGeolocator()
        {
            Geolocator_Android geo = new Geolocator_Android();
            return geo;
        }
    }

    /// <summary>
    /// Acts as its own platform ILocationListener, so both the single-update requests and
    /// StartListening deliver fixes to OnLocationChanged below.
    /// </summary>
    public class Geolocator_Android : Java.Lang.Object, IGeolocator, ILocationListener
    {
        
        public double DesiredAccuracy { get; set; }
        /// <summary>
        /// Timeout in milliseconds used by the overloads that take no timeout argument.
        /// </summary>
        private const int DEFAULT_TIMEOUT_MS = 5000;
        private bool isListening = false;
        private Context context;
        /// <summary>
        /// Cached lazily by whichever member runs first and reused afterwards.
        /// </summary>
        public LocationManager locationManager;
        public string currentProvider;

        public bool IsGeolocationAvailable
        {
            get
            {
                if (context == null)
                    context = MainActivity.CONTEXT;

                if (context == null)
                    return false;

                // Counts enabled providers only; any enabled provider, including passive ones,
                // makes this true.
                locationManager = locationManager ?? (LocationManager) context.GetSystemService(Context.LocationService);
				if (locationManager == null)
					return false;

                return locationManager.GetProviders(true).Count > 0;
            }
        }

        public bool IsGeolocationEnabled
        {
            get 
            {
                if (context == null)
                    context = MainActivity.CONTEXT;

                if (context == null)
                    return false;

                var locationMode = 0;
                // API 19 and later expose a single location mode where 0 means off; a failed read
                // is reported as disabled.
                if ((int)Build.VERSION.SdkInt >= 19)
                {
                    try
                    {
                        locationMode = Settings.Secure.GetInt(context.ContentResolver, Settings.Secure.LocationMode);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return (locationMode != 0);
                }
                // Older versions list the allowed providers as a string, and an empty list means
                // location is off.
                var locationProviders = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.LocationProvidersAllowed);
                return !string.IsNullOrEmpty(locationProviders);
            }
        }

        public bool IsListening
        {
            get { return isListening; }
        }

        public bool SupportsHeading
        {
            get { return false; }
        }


        private List<TaskCompletionSource<Position>> pendingLocationRequests = new List<TaskCompletionSource<Position>>();

        /// <summary>
        /// These overloads forward only the timeout (or the default) to GetPositionAsync(int); the
        /// cancellation token and heading flag are not passed on.
        /// </summary>
        public Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken)
        {
            return GetPositionAsync(timeout);
        }

        public Task<Position> GetPositionAsync(CancellationToken cancelToken, bool includeHeading)
        {
            return GetPositionAsync(DEFAULT_TIMEOUT_MS);
        }

        public Task<Position> GetPositionAsync(CancellationToken cancelToken)
        {
            return GetPositionAsync(DEFAULT_TIMEOUT_MS);
        }

        public Task<Position> GetPositionAsync(int timeout, bool includeHeading)
        {
            return GetPositionAsync(timeout);
        }

		/// <summary>
		/// Returns a task that gets the first fix delivered to this listener or null after timeout
		/// milliseconds; with no context it returns an already completed null task.
		/// </summary>
		public Task<Position> GetPositionAsync(int timeout)
		{
			if (context == null)
				context = MainActivity.CONTEXT;

			if (context == null)
				return Task.FromResult<Position>(null);

			locationManager = locationManager ?? (LocationManager) context.GetSystemService(Context.LocationService);

			Criteria locationCriteria = new Criteria();
			locationCriteria.Accuracy = Accuracy.Fine;
			var looper = context.MainLooper;

			// The fix is delivered on the main looper, so OnLocationChanged and the timeout
			// callback both run on the main thread when they touch the pending list.
			locationManager.RequestSingleUpdate(locationCriteria, this, looper);

			var pendingLocation = new TaskCompletionSource<Position>();

			pendingLocationRequests.Add(pendingLocation);

			// PostDelayed returns false when the message could not be queued; in that case a null
			// result is returned at once instead of the pending task.
			return (new Handler(context.MainLooper).PostDelayed(() =>
			{
				// The IsCompleted check keeps a fix that arrived first from being replaced by the
				// timeout's null.
				if (!pendingLocation.Task.IsCompleted)
					pendingLocation.TrySetResult(null);
			}, timeout))
		? pendingLocation.Task
		: Task.FromResult<Position>(null);
		}

		public Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken, bool includeHeading)
		{
			return GetPositionAsync(timeout);
		}

		public void StartListening(uint minTime, double minDistance)
        {
			// The manager is fetched when no other member has cached it yet.
			if (this.context == null)
			{
				this.context = MainActivity.CONTEXT;
			}
			this.locationManager = this.locationManager ?? (LocationManager)this.context?.GetSystemService(Context.LocationService);

			// A repeat call while already listening changes nothing, even with a different
			// interval or distance.
			if (isListening)
				return;

			Criteria locationCriteria = new Criteria();
			locationCriteria.Accuracy = Accuracy.Fine;
			currentProvider = locationManager?.GetBestProvider(locationCriteria, true);

			// With no enabled provider no updates are requested and isListening stays false.
			if (!string.IsNullOrEmpty(currentProvider))
			{
				isListening = true;
				locationManager.RequestLocationUpdates(currentProvider, minTime, (float)minDistance, this);
			}

            Log.DebugWrite("Geolocator_Android.StartListening()-> Start listening (v1), interval: {0}ms", minTime);
        }

        public void StartListening(uint minTime, double minDistance, bool includeHeading)
        {
            StartListening(minTime, minDistance);
        }

        /// <summary>
        /// Updates are only removed when registered; the flag is cleared in every case.
        /// </summary>
        public void StopListening()
        {
            if (isListening)
                locationManager?.RemoveUpdates(this);
            
            isListening = false;

            Log.DebugWrite("Geolocator_Android.StopListening()-> Stop listening (v1)");
        }

        public void OnLocationChanged(global::Android.Locations.Location location)
        {
            // Uses MainActivity's context even when this instance cached a different one; the
            // static throttle usually makes this a no-op.
            Geolocator_Android2.CheckGeoCheating(MainActivity.CONTEXT, location);

            bool isMock = false;
            // IsFromMockProvider exists only from API 18, so older devices always report IsMock
            // false.
            if ((int)Build.VERSION.SdkInt >= 18)
            {
                isMock = location.IsFromMockProvider;
            }
            // Task.Run raises the event asynchronously, so handlers run off this thread and
            // after this method may have returned.
            System.Threading.Tasks.Task.Run(() => PositionChanged?.Invoke(this, new PositionEventArgs(new Position
            {
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                IsMock = isMock
            })));
            
            // Pending requests receive the ToFormsPosition conversion, while the event above
            // carries a Position built here with only latitude, longitude and IsMock.
            foreach (var request in pendingLocationRequests)
            {
                if (!request.Task.IsCompleted)
                    request.TrySetResult(AndroidUtilities.ToFormsPosition(location));
            }
            // Clearing ensures each request is completed at most once and that completed sources
            // don't build up across fixes.
            pendingLocationRequests.Clear();
        }

        public void OnProviderDisabled(string provider)
        { }

        public void OnProviderEnabled(string provider)
        { }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        { }

        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<PositionErrorEventArgs> PositionError;

        protected override void Dispose(bool disposing)
        {
			// Unregisters from the LocationManager before the Java peer is released, so the
			// manager holds no listener to a disposed object.
			StopListening();
            base.Dispose(disposing);
        }
    }
    
    /// <summary>
    /// Streaming updates come from the fused provider, while one-shot requests go through a private
    /// Geolocator_Android helper that forwards its fixes back here.
    /// </summary>
    public class Geolocator_Android2 : Java.Lang.Object, IGeolocator, global::Android.Gms.Location.ILocationListener
    {
        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<PositionErrorEventArgs> PositionError;

        /// <summary>
        /// Refreshed from MainActivity on every start and stop, so it follows the activity's
        /// current client.
        /// </summary>
        public GoogleApiClient googleClient = null;
        /// <summary>
        /// Created on the first GetPositionAsync call and kept, so its forwarding handler is
        /// subscribed once.
        /// </summary>
        private Geolocator_Android locationListener;
        private bool isListening;
        /// <summary>
        /// Shared by all instances; it starts at DateTime.MinValue, so the first check always runs.
        /// </summary>
        private static DateTime lastCheatCheck;

        public bool IsListening
        {
            get { return isListening; }
        }

        public bool SupportsHeading
        {
            get { return false; }
        }

        public bool IsGeolocationAvailable
        {
            get
            {
                var locationManager = (LocationManager)MainActivity.CONTEXT?.GetSystemService(Context.LocationService);

                string[] providers = new string[] { LocationManager.GpsProvider, LocationManager.NetworkProvider };

                bool locationAvailable = false;
                foreach (var provider in providers)
                {
                    // True if either the GPS or the network provider is enabled; a missing manager
                    // counts as unavailable.
                    locationAvailable |= locationManager != null? locationManager.IsProviderEnabled(provider): false;
                }

                return locationAvailable;
            }
        }

        public bool IsGeolocationEnabled
        {
            get
            {
                var context = googleClient?.Context ?? MainActivity.CONTEXT;
                if (context == null)
                {
                    return false;
                }
                var locationMode = 0;
                if ((int)Build.VERSION.SdkInt >= 19)
                {
                    // On API 19 and later, location counts as enabled only with fine or coarse
                    // permission plus a non-zero location mode; older versions check only the
                    // provider list.
                    var hasPermission = PermissionUtils.HasPermissionAny(context, new string[] { "android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION" });
                    locationMode = Settings.Secure.GetInt(context.ContentResolver, Settings.Secure.LocationMode);
                    return hasPermission && locationMode != 0;
                }
                var locationProviders = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.LocationProvidersAllowed);
                return !string.IsNullOrEmpty(locationProviders);
            }
        }

        public double DesiredAccuracy { get; set; }

        public void StartListening(uint minTime, double minDistance) { StartListening(minTime, minDistance, false); }
        /// <summary>
        /// Listening starts only if the client is set, connected and location permission is
        /// granted. Each failed condition just logs and leaves isListening unchanged. The
        /// includeHeading flag is ignored.
        /// </summary>
        public void StartListening(uint minTime, double minDistance, bool includeHeading)
        {
            this.googleClient = MainActivity.CONTEXT?.googleApiClient;
            
            if (this.googleClient != null)
            {
                if (this.googleClient.IsConnected)
                {
                    if (PermissionUtils.HasLocationPermission(MainActivity.CONTEXT))
                    {
                        this.isListening = true;

                        var request = new global::Android.Gms.Location.LocationRequest();

                        // minTime is the interval in milliseconds and minDistance the smallest
                        // displacement in metres; fixes from other requesters can still arrive
                        // every 15 seconds.
                        request.SetInterval(Convert.ToInt64(minTime));
                        request.SetFastestInterval(15 * 1000);
                        request.SetPriority(global::Android.Gms.Location.LocationRequest.PriorityBalancedPowerAccuracy);
                        request.SetSmallestDisplacement(Convert.ToSingle(minDistance));

                        global::Android.Gms.Location.LocationServices.FusedLocationApi.RequestLocationUpdates(this.googleClient, request, this);

                        Log.DebugWrite("Geolocator_Android2.StartListening()-> Start listening (v2), interval: {0}ms", minTime);
                    }
                    else
                    {
                        Log.DebugWrite("Geolocator_Android2.StartListening()-> Couldn't start listening, app permissions not yet granted.");
                    }
                }
                else
                {
                    Log.DebugWrite("Geolocator_Android2.StartListening()-> Couldn't start listening, googleclient was set but is not connected.");
                }
            }
            else
            {
                Log.DebugWrite("Geolocator_Android2.StartListening()-> Couldn't start listening, googleclient has not been set.");
            }
        }

        public void StopListening()
        {
			// Prefers the activity's current client and keeps the stored one if the activity has
			// none; removal needs a connected client.
			googleClient = MainActivity.CONTEXT?.googleApiClient ?? googleClient;
			this.isListening = false;

            if (this.googleClient != null && this.googleClient.IsConnected)
            {
                global::Android.Gms.Location.LocationServices.FusedLocationApi.RemoveLocationUpdates(this.googleClient, this);
            }

            Log.DebugWrite("Geolocator_Android2.StopListening()-> Stop listening (v2)");
        }

        /// <summary>
        /// Reached either from the fused API or through the helper's forwarded PositionChanged, so
        /// both streaming and one-shot fixes complete pending requests here. Unlike
        /// Geolocator_Android, the event is raised synchronously.
        /// </summary>
        public void OnLocationChanged(global::Android.Locations.Location location)
        {
            CheckGeoCheating(this.googleClient?.Context ?? MainActivity.CONTEXT, location);
            
            PositionChanged?.Invoke(this, new PositionEventArgs(AndroidUtilities.ToFormsPosition(location)));

            foreach (var request in pendingLocationRequests)
            {
                if (!request.Task.IsCompleted)
                    request.TrySetResult(AndroidUtilities.ToFormsPosition(location));
            }

            pendingLocationRequests.Clear();
        }

        private const int DEFAULT_TIMEOUT_MS = 5000;

        public Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken)
        {
            return GetPositionAsync(timeout);
        }

        public Task<Position> GetPositionAsync(CancellationToken cancelToken, bool includeHeading)
        {
            return GetPositionAsync(DEFAULT_TIMEOUT_MS);
        }

        public Task<Position> GetPositionAsync(CancellationToken cancelToken)
        {
            return GetPositionAsync(DEFAULT_TIMEOUT_MS);
        }

        public Task<Position> GetPositionAsync(int timeout, bool includeHeading)
        {
            return GetPositionAsync(timeout);
        }

        /// <summary>
        /// Uses the platform LocationManager, not the fused API. The fix travels from the helper's
        /// OnLocationChanged through its Task.Run event, then ToAndroidPosition, to
        /// this.OnLocationChanged, so pending requests complete on a thread-pool thread. The
        /// helper's own pending list stays empty because the request is made here.
        /// </summary>
        public Task<Position> GetPositionAsync(int timeout)
        {
            Context context = MainActivity.CONTEXT;
            // Missing context or permission returns an already completed null task without
            // registering anything.
            if (context == null || !PermissionUtils.HasLocationPermission(context))
                return Task.FromResult<Position>(null);

			var locationManager = (LocationManager)context.GetSystemService(Context.LocationService);
			Criteria locationCriteria = new Criteria();
			locationCriteria.Accuracy = Accuracy.Fine;

			if (locationListener == null)
			{
				locationListener = new Geolocator_Android();
				locationListener.PositionChanged += (obj, positionarg) =>
				{
					this.OnLocationChanged(AndroidUtilities.ToAndroidPosition(positionarg.Position));
				};
			}

			locationManager.RequestSingleUpdate(locationCriteria, locationListener, context.MainLooper);
			var pendingLocation = new TaskCompletionSource<Position>();

			pendingLocationRequests.Add(pendingLocation);
			// As in Geolocator_Android, the timer completes the request with null after timeout
			// milliseconds unless a fix came first.
			return (new Handler(context.MainLooper).PostDelayed(() =>
			{
				if (!pendingLocation.Task.IsCompleted)
					pendingLocation.TrySetResult(null);
			}, timeout))
		? pendingLocation.Task
		: Task.FromResult<Position>(null);

		}

		public Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken, bool includeHeading)
        {
            return GetPositionAsync(timeout);
        }

        /// <summary>
        /// Throttled through the static timestamp. If the last check was three minutes ago, that
        /// time plus five minutes is still ahead of now and the method returns. The timestamp is
        /// updated before checking, so a failing check still waits five minutes before the next
        /// one.
        /// </summary>
        public static void CheckGeoCheating(Context context, global::Android.Locations.Location location)
        {
            if (context == null || lastCheatCheck.AddMinutes(5).CompareTo(DateTime.UtcNow) > 0)
                return;
            
            lastCheatCheck = DateTime.UtcNow;

            bool isMock = false;
            if ((int)Build.VERSION.SdkInt >= 18)
            {
                isMock = location.IsFromMockProvider;
            }

            // Each later check runs only while cheat.IsValid() is false: first the mock-provider
            // flag, then the mock-location secure setting differing from "0", then any installed
            // app requesting ACCESS_MOCK_LOCATION.
            string cheat = string.Empty;
            try
            {
                if (location != null && isMock)
                    cheat = "mock_location_provider";

                if (!cheat.IsValid() && !Settings.Secure.GetString(context.ContentResolver, Settings.Secure.MockLocation).Equals("0"))
                    cheat = "mock_location_setting";

                if (!cheat.IsValid())
                {
                    var apps = context.PackageManager.GetInstalledApplications(PackageInfoFlags.MetaData);
                    foreach (var app in apps)
                    {
                        if (cheat.IsValid())
                            break;
                        try
                        {
                            // A package that disappears between listing and lookup throws
                            // NameNotFoundException and is skipped.
                            var appInfo = context.PackageManager.GetPackageInfo(app.PackageName, PackageInfoFlags.Permissions);
                            var requestedPermissions = appInfo.RequestedPermissions;
                            if (requestedPermissions == null)
                                continue;

                            foreach (var permission in requestedPermissions)
                            {
                                if (permission.Equals("android.permission.ACCESS_MOCK_LOCATION"))
                                {
                                    cheat = string.Format("mock_app_installed-{0}", app.PackageName);
                                    break;
                                }
                            }
                        }
                        catch (PackageManager.NameNotFoundException) { }
                    }
                }
            }
            catch { }

            if (cheat.IsValid())
            {
                App.Api.LogCheat(cheat);
            }
        }

        /// <summary>
        /// Shared by GetPositionAsync, which adds entries, and OnLocationChanged, which completes
        /// and clears them.
        /// </summary>
        private List<TaskCompletionSource<Position>> pendingLocationRequests = new List<TaskCompletionSource<Position>>();
    }
}
