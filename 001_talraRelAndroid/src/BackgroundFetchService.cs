using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Net;
using Java.Util;

using Survey;
using Survey.Helper;


namespace talraRel.Android
{
	/// <summary>
	/// Runs on the repeating alarm to fetch survey updates for a logged-in user while online.
	/// </summary>
	[Service(Name = "com.survey.android.BackgroundFetchService"), IntentFilter(new[] { "@PACKAGE_NAME@.BackgroundFetchService" })]
    public class BackgroundFetchService : IntentService
    {
        // 1000 * 60 * 20 = 1,200,000 ms, twenty minutes.
        const long BACKGROUND_FETCH_INTERVAL = 1000 * 60 * 20; //20 mins

        // Marks the instance that is processing surveys so overlapping alarm starts end straight
        // away; every return path below must set it back to null.
        static BackgroundFetchService sActiveService;

        //channel based notification id for forground process flag
        const int foregroundId = 2;

		// The work is waited on here, so IntentService considers the intent handled only once it
		// has ended; sActiveService is what guards against overlap.
		protected override void OnHandleIntent(Intent intent)
		{
			HandleIntentAsync(intent).GetAwaiter().GetResult();
		}

		private async System.Threading.Tasks.Task HandleIntentAsync(Intent intent)
		{
			// The foreground start comes first so the service keeps running while awaiting network
			// calls.
			await ServiceUtils.OnServiceStarting<BackgroundFetchService>(this, foregroundId, "Updating Projects List", "Necessary project changes and new media are currently being downloaded.");

			//this service instance don't proceed if there is already a service instance processing surveys
			//this service instance also don't proceed if there is already a surveys refresh request underway
			if (sActiveService != null || App.SurveyRefreshInProgress)
			{
				ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
				return;
			}

			sActiveService = this;

			ConnectivityManager connection = (ConnectivityManager)GetSystemService(ConnectivityService);
			NetworkInfo networkInfo = connection.ActiveNetworkInfo;
			if (networkInfo == null || !networkInfo.IsConnected)
			{
				sActiveService = null;
				ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
				return;
			}

			//get our data from pertinent sources
			App.Surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);
			App.Api = App.Api ?? new API();

			UserModel user = App.User ?? await Model.Load<UserModel>(false);

			//login check, without the login we can't do anything, so return
			if (user != null && user.IsLoggedIn())
			{
				if (App.Api != null)
				{
					// A token that is already valid is kept; the stored user token only fills one
					// that is missing.
					if (!Utilities.IsValid(App.Api.Token))
					{
						App.Api.Token = user.token;
					}
				}
			}
			else
			{
				sActiveService = null;
				ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
				return;
			}

			CheckUpdatesModel checkUpdated = await App.Api.CheckUpdates(); //check to see what changes are pending
			if (checkUpdated == null)
			{
				sActiveService = null;
				ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
				return;
			}
			DateTime checkTime = DateTime.Now;
			bool surveysUpdated = false;

			//we got the force upload logs flag, get logs then return
			if (checkUpdated.force_logs_upload)
			{
				Log.DebugWrite("BackgroundFetchService.OnHandleIntent()->Uploading logs");

				// Setting the last-checked and last-updated times marks the list as changed, so it
				// is saved even when there are no survey updates.
				checkUpdated.force_logs_upload = false;
				App.Surveys.last_checked = checkTime;
				App.Surveys.last_updated = checkTime;
				surveysUpdated = true;
				await S3Utilities.UploadLogs();
			}

			//BACKGROUND FETCH SERVICE
			IEnumerable<string> updatedSurveyIds =
				App.Surveys.surveys.AsNotNull()
					.Where(survey => survey.update_available)
					.Select(survey => survey._id);

			//check if we revoked any assignment and add them to the list of items we need to sync updates for
			if (checkUpdated.revoked_assignments.HasItems())
			{
				// Union removes duplicates, so a survey that is both updated and revoked is
				// fetched once.
				updatedSurveyIds = updatedSurveyIds.Union(checkUpdated.revoked_assignments.Select(x => x.survey_id));
			}

			if (API.PendingNewSurveyIds.HasItems())
			{
				updatedSurveyIds = updatedSurveyIds.Union(API.PendingNewSurveyIds);
			}

			if (!updatedSurveyIds.HasItems()) //no updates - we can return and kill the service 
			{
				if (surveysUpdated) //since survey's have been updated, but not the list, update the list
				{
					await App.Surveys.Save(true, false, null, "background_fetch");
				}

				Log.DebugWrite("BackgroundFetchService.OnHandleIntent()->No updates, killing service");
				sActiveService = null;
				ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
				return;
			}

			//dirty check to set error handling down at the api level - see api.cs
			if (App.Position == null)
			{
				// Without a current position, the last stored one is used so the update call below
				// has a location to send.
				App.Position = new Position
				{
					Latitude = Helpers.Settings.LastLatitude,
					Longitude = Helpers.Settings.LastLongitude,
					FallbackTimestamp = new DateTimeOffset(Helpers.Settings.LastLocationTimestamp)
				};
			}

			Log.DebugWrite($"BackgroundFetchService.OnHandleIntent()->Grabbing {updatedSurveyIds.Count()} updates...");
			List<SurveyModel> updateSurveys = await App.Api.GetSurveyUpdates(App.Position, updatedSurveyIds.ToList(), false);

			//This accounts for any therefore revoked surveys missing in the updates from server (surveys the server has
			//marked as completed)
			if (updateSurveys != null && updatedSurveyIds.HasItems())
			{
                IEnumerable<string> updatedSurveyIdsFound = updateSurveys.Select(x => x._id);
                // Ids that were asked for but not returned count as revoked, so the sync removes
                // them.
                List<string> completedSurveyIds = updatedSurveyIds.AsNotNull().Except(updatedSurveyIdsFound).ToList();

                if (checkUpdated != null)
                {
					checkUpdated.revoked_survey_ids = checkUpdated.revoked_survey_ids ?? new List<string>();
					checkUpdated.revoked_survey_ids = checkUpdated.revoked_survey_ids.Concat(completedSurveyIds).Distinct().ToList();
				}
			}

			Log.DebugWrite("BackgroundFetchService.OnHandleIntent()-Starting survey sync..");
			await App.Surveys.SyncUpdates(updateSurveys, checkUpdated, checkTime, false);

			sActiveService = null;
			ServiceUtils.OnServiceEnding<BackgroundFetchService>(this);
        }

        public override void OnDestroy()
        {
            MainActivity.DisposeDbHelper(this);
            base.OnDestroy();
        }

        public static void Schedule(Context context)
        {
			if (IsScheduleSet(context))
			{
				return;
			}

			SetSchedule(context);
        }

        static bool IsScheduleSet(Context context)
        {
            Intent intent = new Intent(context, typeof(BackgroundFetchService));
            // NoCreate returns null when no matching intent with request code 66 exists, which
            // means no alarm is set.
            return PendingIntent.GetService(context, MainActivity.PendingServiceId.BACKGROUND_FETCH, intent, PendingIntentFlags.NoCreate) != null;
        }

        static void SetSchedule(Context context)
        {
            //this should be no-brainer sceduling using the Android alarm service
            //but I've seen it happen that a scheduled App comes to a hang, maybe
            //the alarm is held by another app, or something - there could be many
            //reasons, so we just cancel the alarm scheduling for our app - then re
            //-schedule the alarm - this way, this 'scheduling' will always happen
            //after re-opening our app

            //this should garantee the alarm scheduling happens
            Intent intent = new Intent(context, typeof(BackgroundFetchService));
            // Request code 66 must match IsScheduleSet, or scheduling would be repeated on every
            // call.
            PendingIntent pendingIntent = PendingIntent.GetService(context, MainActivity.PendingServiceId.BACKGROUND_FETCH, intent, PendingIntentFlags.CancelCurrent);

            AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);

            Java.Util.Calendar timeToStart = Java.Util.Calendar.Instance;
            timeToStart.TimeInMillis += BACKGROUND_FETCH_INTERVAL;

            manager.Cancel(pendingIntent);
            // The first run is one interval from now, then it repeats every twenty minutes on
            // wall-clock time without waking the device.
            manager.SetRepeating(AlarmType.Rtc, timeToStart.TimeInMillis, BACKGROUND_FETCH_INTERVAL, pendingIntent);

			if (App.LogHelper != null)
				Log.DebugWrite($"BackgroundFetchService.SetSchedule()-> Set service every {BACKGROUND_FETCH_INTERVAL}ms");
		}
	}
}
