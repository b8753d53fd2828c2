/*
 * Receives geofence transition intents on a background worker, recovers the list of places that
 * were packed into the intent as ParcelablePlace objects, and matches the event to the nearest
 * triggering place. For a matched place, an exit transition is reported through App.OnGeofenceLeft
 * and a dwell transition through App.OnGeofenceEntered, after MainActivity.InitHelpers has been
 * awaited. Events with no matching place, and thrown exceptions, are sent to TrackingHelper
 * instead of failing the service. OnDestroy then disposes the database helper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Java.Lang;
using Survey.Helper;

namespace talraRel.Android
{
    /// <summary>
    /// Class designed for intent service to handle geofence transitions.
    /// </summary>
    [Service(Label = "GeofenceTransitionsIntentService", Name = "com.survey.android.GeofenceTransitionsIntentService")]
    public class GeofenceTransitionsIntentService : IntentService
    {
        /// <summary>
        /// The bundle key for location geofence parcelable objects.
        /// </summary>
        public const string DATA_GEOFENCE_BUNDLE = "dataGeofenceBundle";

        /// <summary>
        /// The bundle key for places list inside <see cref="DATA_GEOFENCE_BUNDLE"/>.
        /// </summary>
        public const string DATA_GEOFENCE_PLACES = "dataGeofencePlaces";

        /// <summary>
        /// Shared by ShowNotification and HideNotification so that Cancel removes the same
        /// notification Notify posted; a later Notify with this id replaces the earlier one.
        /// </summary>
        private const int sNotificationId = 512;

        /// <summary>
        /// The string passed to IntentService names its worker thread; queued intents are handled
        /// one at a time on that thread.
        /// </summary>
        public GeofenceTransitionsIntentService() : base("ReceiveTransitionsIntentService")
        {
        }

        /// <summary>
        /// Blocks the worker thread until the async handling completes, so the service is not
        /// considered finished before the work is done.
        /// </summary>
        protected override void OnHandleIntent(Intent intent)
        {
            HandleIntentAsync(intent).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns without doing any work when the event cannot be read or reports an error, and
        /// only logs when the places bundle is absent. Transitions other than exit and dwell, such
        /// as enter, fall through with no call to App.
        /// </summary>
        private async System.Threading.Tasks.Task HandleIntentAsync(Intent intent)
        {
            try
            {
                var geofencingEvent = GeofencingEvent.FromIntent(intent);
                if (geofencingEvent == null)
                {
                    Log.DebugWrite("GeofenceTransitionsIntentService.OnHandleIntent()-> Could not resolve geofencing event; null");
                    return;
                }

                if (geofencingEvent.HasError)
                {
                    Log.DebugWrite($"GeofenceTransitionsIntentService.OnHandleIntent()-> Could not resolve geofencing event; error: {geofencingEvent.ErrorCode}");
                    return;
                }

                int geofenceTransition = geofencingEvent.GeofenceTransition;
                var bundle = intent.GetBundleExtra(DATA_GEOFENCE_BUNDLE);
                // The bundle needs the ParcelablePlace class loader before it is read, or
                // unmarshalling the custom parcelable entries may fail to find the type.
                bundle?.SetClassLoader(Class.FromType(typeof(ParcelablePlace)).ClassLoader);
                var geofencePlaces = bundle?.GetParcelableArrayList(DATA_GEOFENCE_PLACES);
                if (geofencePlaces != null)
                {
                    List<ParcelablePlace> listGeofencePlaces = new List<ParcelablePlace>();

                    // Each entry is cast directly; an entry of any other type throws
                    // InvalidCastException, which the outer catch tracks.
                    foreach(var obj in geofencePlaces)
                    {
                        listGeofencePlaces.Add((ParcelablePlace)obj);
                    }

                    var place = GetPlaceFromEvent(listGeofencePlaces, geofencingEvent);
                    if (place != null)
                    {
                        // Runs on every matched event before the transition is checked, so it also
                        // runs for transitions that are then ignored.
                        await MainActivity.InitHelpers(this);
                        if (geofenceTransition == Geofence.GeofenceTransitionExit)
                        {
                            Log.DebugWrite($"GeofenceTransitionsIntentService.OnHandleIntent()-> Geofence exit triggered for place: {place.location_name}");

                            // GetPlaceFromEvent returns a place only when TriggeringLocation is
                            // set, so the 0.0 fallback is reached only if that check changes.
                            var lat = geofencingEvent.TriggeringLocation == null ? 0.0 : geofencingEvent.TriggeringLocation.Latitude;
                            var lon = geofencingEvent.TriggeringLocation == null ? 0.0 : geofencingEvent.TriggeringLocation.Longitude;
                            await App.OnGeofenceLeft(place._id, lat, lon);
                        }
                        else if (geofenceTransition == Geofence.GeofenceTransitionDwell)
                        {
                            Log.DebugWrite($"GeofenceTransitionsIntentService.OnHandleIntent()-> Geofence dwell triggered for place: {place.location_name}");

                            var lat = geofencingEvent.TriggeringLocation == null ? 0.0 : geofencingEvent.TriggeringLocation.Latitude;
                            var lon = geofencingEvent.TriggeringLocation == null ? 0.0 : geofencingEvent.TriggeringLocation.Longitude;
                            await App.OnGeofenceEntered(place._id, lat, lon);

                        }
                    }
                    else
                    {
                        var summary = $"GeofenceTransitionsIntentService.OnHandleIntent()-> Could not resolve place; triggering events: {geofencingEvent.TriggeringGeofences?.Count}, transition: {geofencingEvent.GeofenceTransition}, location: {geofencingEvent.TriggeringLocation?.ToString()}";

                        Log.DebugWrite(summary);

                        // ToDictionary keys by _id, so two places with the same id, or a null id,
                        // throw here. The outer catch then reports that exception instead of the
                        // summary.
                        var context = listGeofencePlaces.AsNotNull().Where(x => x != null).ToDictionary(x => x._id, x => $"({x.latitude}, {x.longitude})");

                        TrackingHelper.TrackHandledException(new System.Exception(summary), context); // Track this for debug purposes.
                    }
                }
                else
                {
                    Log.DebugWrite("GeofenceTransitionsIntentService.OnHandleIntent()-> Places bundle was not found in intent");
                }
            }
            catch(System.Exception ex)
            {
                // The exception is swallowed after tracking, so OnHandleIntent returns normally
                // and the service moves on to any queued intents.
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Error);
            }
        }

        /// <summary>
        /// IntentService stops itself once its queue is empty, so this runs after the last queued
        /// intent rather than after each one.
        /// </summary>
        public override void OnDestroy()
        {
            MainActivity.DisposeDbHelper(this);
            base.OnDestroy();
        }

        /// <summary>
        /// Tapping the notification opens MainActivity with the place id. UpdateCurrent with the
        /// fixed request code 100 replaces the extras of an existing matching PendingIntent, so the
        /// latest place id wins. AutoCancel removes the notification on tap.
        /// </summary>
        private void ShowNotification(ParcelablePlace place)
        {
            var address = place.location_name ?? "No address available";
            var notifyIntent = new Intent(this, typeof(MainActivity));

            // Put some extras in our intent.
            notifyIntent.PutExtra(MainActivity.DATA_PLACE_NOTIFICATION_ID, place._id);

            // Create our pending intent.
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 100, notifyIntent, PendingIntentFlags.UpdateCurrent);
            var builder = new Notification.Builder(this)
                .SetContentTitle("Nearby Project Available")
                .SetContentText(address)
                .SetSmallIcon(2130837885)
                .SetContentIntent(pendingIntent)
                .SetAutoCancel(true);

            Notification notification = null;
            // Notification.Builder.Build was added in API level 16; older versions read the
            // deprecated Notification property instead.
            if ((int) Build.VERSION.SdkInt < 16)
            {
                notification = builder.Notification;
            }
            else
            {
                notification = builder.Build();
            }
            (GetSystemService(NotificationService) as NotificationManager)?.Notify(sNotificationId, notification);
        }

        private void HideNotification()
        {
            (GetSystemService(NotificationService) as NotificationManager)?.Cancel(sNotificationId);
        }

        /// <summary>
        /// Keeps the places whose _id equals the RequestId of a triggering geofence, orders them by
        /// PlaceModel.FlatEarth between the place and the triggering location, and returns the
        /// lowest. It returns null when the geofence list or the location is missing, or when no id
        /// matches. Example: if geofences A and B both fire and FlatEarth gives 40 for A and 15 for
        /// B, B is returned.
        /// </summary>
        private ParcelablePlace GetPlaceFromEvent(List<ParcelablePlace> places, GeofencingEvent geoEvent)
        {
            ParcelablePlace result = null;
            if (geoEvent.TriggeringGeofences != null && geoEvent.TriggeringLocation != null)
            {
                result = places.Where(x => geoEvent.TriggeringGeofences.FirstOrDefault(y => x._id == y.RequestId) != null)
                    .OrderBy(x => PlaceModel.FlatEarth(x.latitude, x.longitude, geoEvent.TriggeringLocation.Latitude, geoEvent.TriggeringLocation.Longitude))
                    .FirstOrDefault();
            }

            return result;
        }
    }
}
