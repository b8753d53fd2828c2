using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Gms.Location;

using talraRel.Helpers;

namespace talraRel.Android
{
	/// <summary>
	/// Builds geofences and the pending intent that delivers their transitions to
	/// GeofenceTransitionsIntentService.
	/// </summary>
	public class GeofenceUtils
	{
		const int GEOFENCE_RESPONSIVENESS = 15000;

		public static List<IGeofence> GetGeofenceList(List<PlaceModel> places)
		{
			List<IGeofence> geofenceList = new List<IGeofence>();

			places.ForEach((PlaceModel place) =>
			{
				// The place id is the geofence request id, so a transition can be traced back to
				// its place; a zero radius falls back to 100 metres.
				geofenceList.Add(new GeofenceBuilder()
					.SetRequestId(place._id)
					.SetCircularRegion(place.latitude, place.longitude, place.radius != 0f ? place.radius : 100f)
					.SetExpirationDuration(Geofence.NeverExpire)
					.SetTransitionTypes(Geofence.GeofenceTransitionExit | Geofence.GeofenceTransitionDwell)
					.SetLoiteringDelay(500)
					.SetNotificationResponsiveness(GEOFENCE_RESPONSIVENESS)
					.Build()
				);
			});

			return geofenceList;
		}

		/// <summary>
		/// With the dwell initial trigger, a device already inside a fence gets a dwell event once
		/// the loitering delay has passed after the fences are added.
		/// </summary>
		public static GeofencingRequest GetGeofenceRequest(List<IGeofence> geofences)
		{
			return new GeofencingRequest.Builder()
				.SetInitialTrigger(GeofencingRequest.InitialTriggerDwell)
				.AddGeofences(geofences)
				.Build();
		}
        
		public static PendingIntent CreateGeofenceIntent(Context context, List<PlaceModel> places)
		{
			//depending on what info we want to run in the geofence alarm, just need to pack into intent + bundle
			Intent intent = new Intent(context, typeof(GeofenceTransitionsIntentService));

			List<IParcelable> parcelables = new List<IParcelable>();
			places.ForEach((PlaceModel place) =>
			{
				parcelables.Add(place.AsParcelable());
			});

			Bundle bundle = new Bundle();
			// Places go in a nested bundle so the service gets the whole list back with each
			// transition.
			bundle.PutParcelableArrayList("dataGeofencePlaces", parcelables);

			//and then that we can set it with intents
			intent.PutExtra("dataGeofenceBundle", bundle);
			// The fixed request code 513 with UpdateCurrent keeps a single intent whose place
			// extras are replaced on each call.
			return PendingIntent.GetService(context, MainActivity.PendingServiceId.GEOFENCE, intent, PendingIntentFlags.UpdateCurrent);
		}

		public static List<PlaceModel> GetMockPlaces()
		{
			List<PlaceModel> places = new List<PlaceModel>();
			places.Add(new PlaceModel() { _id = "557a1de7aef40b1fa0212e07", latitude = 37.789726, longitude = -122.397743, radius = 300, location_name = "Portico" });
			places.Add(new PlaceModel() { _id = "557a1de7aef40b1fa0212e09", latitude = 37.789903, longitude = -122.397557, radius = 300, location_name = "Walgreens" });
			places.Add(new PlaceModel() { _id = "55887a4d44474f23e43fb1c1", latitude = 37.790652, longitude = -122.398564, radius = 300, location_name = "Focaccia" });
			places.Add(new PlaceModel() { _id = "558982e275851251dc0cae49", latitude = 37.791644, longitude = -122.398333, radius = 300, location_name = "Fremont" });
			places.Add(new PlaceModel() { _id = "557a1de7aef40b1fa0212e05", latitude = 37.792359, longitude = -122.397441, radius = 300, location_name = "Beale" });
			return places;

		}

	}
}
