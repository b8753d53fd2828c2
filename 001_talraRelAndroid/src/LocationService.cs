using System;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Locations;

namespace talraRel.Android
{
	/// <summary>
	/// Runs on a repeating alarm while the app is away and keeps the last known position, which
	/// the background services fall back to, up to date.
	/// </summary>
	[Service(Name = "com.survey.android.LocationService"), IntentFilter(new[] { "@PACKAGE_NAME@.LocationService" })]
	public class LocationService : IntentService
	{
		// 1000 * 60 * 20 = 1,200,000 ms, twenty minutes, as for the background fetch.
		const long LOCATION_INTERVAL = 1000 * 60 * 20;

		// The activity's Play services client; it reads the fused position only while connected.
		static GoogleApiClient apiClient;

		protected override void OnHandleIntent(Intent intent)
		{
			Location location = null;
			if (apiClient != null && apiClient.IsConnected)
			{
				location = global::Android.Gms.Location.LocationServices.FusedLocationApi.GetLastLocation(apiClient);
			}
			if (location == null)
			{
				LocationManager manager = (LocationManager)GetSystemService(Context.LocationService);
				location = manager?.GetLastKnownLocation(LocationManager.GpsProvider) ?? manager?.GetLastKnownLocation(LocationManager.NetworkProvider);
			}
			if (location == null)
			{
				return;
			}

			Helpers.Settings.LastLatitude = location.Latitude;
			Helpers.Settings.LastLongitude = location.Longitude;
			Helpers.Settings.LastLocationTimestamp = DateTimeOffset.FromUnixTimeMilliseconds(location.Time).UtcDateTime;
		}

		public static void Schedule(Context context, GoogleApiClient client)
		{
			apiClient = client;
			if (IsScheduleSet(context))
			{
				return;
			}

			SetSchedule(context);
		}

		static bool IsScheduleSet(Context context)
		{
			Intent intent = new Intent(context, typeof(LocationService));
			return PendingIntent.GetService(context, 68, intent, PendingIntentFlags.NoCreate) != null;
		}

		static void SetSchedule(Context context)
		{
			Intent intent = new Intent(context, typeof(LocationService));
			PendingIntent pendingIntent = PendingIntent.GetService(context, 68, intent, PendingIntentFlags.CancelCurrent);

			AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);

			Java.Util.Calendar timeToStart = Java.Util.Calendar.Instance;
			timeToStart.TimeInMillis += LOCATION_INTERVAL;

			manager.Cancel(pendingIntent);
			manager.SetRepeating(AlarmType.Rtc, timeToStart.TimeInMillis, LOCATION_INTERVAL, pendingIntent);
		}
	}
}
