using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using System;
using System.Collections.Generic;

using Survey;

using Java.Util;

namespace talraRel.Android
{

    /// <summary>
    /// Runs once per scheduled reminder alarm, shows the upload notification, then forgets the
    /// request id for that survey and place.
    /// </summary>
    [Service(Name = "com.survey.android.UploadReminderService"), IntentFilter(new[] { "@PACKAGE_NAME@.UploadReminderService" })]
    public class UploadReminderService : IntentService
    {
        #region Constants
        const string SHARED_PREFERENCES = "UploadReminderPreferences";
        const string DATA_NOTIFICATION_TEXT = "dataNotificationText";

        const int NOTIFICATION_CODE = 64;
        #endregion

        protected override void OnHandleIntent(Intent intent)
        {
			MainActivity.InitCalendar();

			string surveyId = intent?.GetStringExtra("dataSurveyId");
			string placeId = intent?.GetStringExtra("dataPlaceId");
			string notificationText = intent?.GetStringExtra(DATA_NOTIFICATION_TEXT);

			// Without both ids the stored request id cannot be looked up or cleared, so no
			// notification is shown.
			if (string.IsNullOrEmpty(surveyId) || string.IsNullOrEmpty(placeId)) //should never happen, just here for sanity's sake
				return;

			//packaging the intent
			Intent notifyIntent = new Intent(this, typeof(MainActivity));
			// Tells MainActivity which page to open when the notification is tapped, by the
			// DATA_OPEN_UPLOADS type, which opens the uploads page.
			notifyIntent.PutExtra("type", MainActivity.DATA_OPEN_UPLOADS);
			NotificationUtils.Notify(
			   this,
			   "Survey Retail",
			   notificationText,
			   notifyIntent,
			   NOTIFICATION_CODE,
			   null,
			   NotificationUtils.notificationDefaultChannel,
			   false,
			   ""
		   );

            //clear the id
            ClearRequestId(this, surveyId, placeId);
        }

        /// <param name="secondsFromNow">Seconds from now.</param>
        public static void ScheduleReminder(Context context, string text, double secondsFromNow, string survey_id, string place_id)
        {
            if (context == null)
                return;

            Intent intent = new Intent(context, typeof(UploadReminderService));
            intent.PutExtra("dataSurveyId", survey_id);
            intent.PutExtra("dataPlaceId", place_id);
            intent.PutExtra(DATA_NOTIFICATION_TEXT, text);

            //request ID assigned per combination of survey and place
            int requestId = GetRequestId(context, survey_id, place_id);

			// CancelCurrent replaces any earlier pending reminder for the same survey and place,
			// so only the newest text and time remain.
			PendingIntent pendingIntent = PendingIntent.GetService(context, requestId, intent, PendingIntentFlags.CancelCurrent);

			AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);
			//making sure ms, not seconds
            double ms = (secondsFromNow * 1000);

            // Wall-clock milliseconds since the epoch, to match AlarmType.Rtc; e.g. 90 seconds
            // from now adds 90000 ms.
            long fromNow = new Java.Util.Date().Time;
            long triggerAtMillis = System.Convert.ToInt64(ms) + fromNow;
            // Rtc does not wake the device, so the reminder fires when it next wakes after the
            // trigger time.
            manager.Set(AlarmType.Rtc, triggerAtMillis, pendingIntent);
        }

        // The request id must match the one used when scheduling, or the cancel matches no alarm.
        public static void CancelReminder(Context context, string survey_id, string place_id)
        {
            if (context == null)
                return;

            //create the cancelation intent
            int requestId = GetRequestId(context, survey_id, place_id);

			// The extras are left out because PendingIntent matching ignores them; the request
			// code and component are what must match.
			Intent intent = new Intent(context, typeof(UploadReminderService));
			PendingIntent pendingIntent = PendingIntent.GetService(context, requestId, intent, PendingIntentFlags.CancelCurrent);

			AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);


            manager.Cancel(pendingIntent);
            ClearRequestId(context, survey_id, place_id);
        }

        //clearly not the best method, but shared preferences don't have an easy way to check for a value entry
        //existance and clearly saved orders need to carry consistent ids in order to cancel pending alarms
        static int GetRequestId(Context context, string survey_id, string place_id)
        {
            ISharedPreferences prefs = context.GetSharedPreferences(SHARED_PREFERENCES, FileCreationMode.Private);
            if (prefs.Contains(survey_id + place_id))
                return prefs.GetInt(survey_id + place_id, 0);

            // Ticks cut down to int gives an arbitrary, possibly negative number; it only has to
            // differ between pairs.
            int num = (int)DateTime.Now.Ticks;
            using (var prefsEdit = prefs.Edit())
            {
                prefsEdit.PutInt(survey_id + place_id, num);
                // Commit writes synchronously, so a cancel straight after scheduling sees the
                // stored id.
                prefsEdit.Commit();
            }

            return num;
        }

        static void ClearRequestId(Context context, string survey_id, string place_id)
        {
            ISharedPreferences prefs = context.GetSharedPreferences(SHARED_PREFERENCES, FileCreationMode.Private);
            if (prefs.Contains(survey_id + place_id))
            {
                using (var prefsEdit = prefs.Edit())
                {
                    prefsEdit.Remove(survey_id + place_id);
                    prefsEdit.Commit();
                }
            }
        }
    }
}
