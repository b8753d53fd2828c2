/*
 * Runs a once-a-day background routine that reminds the user about visits not yet uploaded and
 * forces uploads for assignments flagged should_force_upload. The static Schedule methods set,
 * check and cancel a repeating AlarmManager alarm that starts the service through a PendingIntent.
 * Each start reaches OnHandleIntent, which blocks its worker thread on HandleIntentAsync. That
 * method lets one run proceed at a time through the static Instance field. It wraps
 * RunUploadReminder in the service start and end calls and records any exception with
 * TrackingHelper instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Java.Util;
using Survey.Helper;

namespace talraRel.Android
{
	[Service(Name = "com.survey.android.DailyService")]
	[IntentFilter(new string[] { "@PACKAGE_NAME@.DailyService" })]
	public class DailyService : IntentService
	{
		// 24 h × 60 min × 60 s × 1000 ms, used both as the delay before the first alarm and as the
		// repeat interval.
		const int DailyIntervalMs = 86400000;
		static DailyService Instance;
		// The id passed to ServiceUtils.OnServiceStarting.
		const int foregroundId = 4;

		// The work is waited on here, so the IntentService treats it as finished only once it has
		// ended.
		protected override void OnHandleIntent(Intent intent)
		{
			Task.Run(() => HandleIntentAsync(intent)).GetAwaiter().GetResult();
		}
		private async Task HandleIntentAsync(Intent intent)
		{
			// InitCalendar runs even when another run is in progress and this one returns at once.
			MainActivity.InitCalendar();
			// Instance is set before the first await and cleared after the catch, so an intent
			// that arrives during a run ends without doing work.
			if (Instance != null)
			{
				return;
			}
			Instance = this;
			await MainActivity.InitHelpers(this, true);

			try
			{
				await ServiceUtils.OnServiceStarting<DailyService>(this, foregroundId, "Fieldwork Reminder", "");
				Log.DebugWrite("DailyService.OnHandleIntent()-> Starting routine...");

				await RunUploadReminder(intent?.Extras);

				Log.DebugWrite("DailyService.OnHandleIntent()-> Ended routine.");
				ServiceUtils.OnServiceEnding<DailyService>(this);
			}
			catch (Exception ex)
			{
				var properties = new Dictionary<string, string>
				{
					{ "routine", "DailyService" }
				};
				TrackingHelper.TrackHandledException(ex, properties);
			}
			Instance = null;
		}
		public override void OnDestroy()
		{
			MainActivity.DisposeDbHelper(this);
			base.OnDestroy();
		}

		private async Task RunUploadReminder(Bundle bundle)
		{
			Log.DebugWrite("DailyService.RunUploadReminder()-> Started");
			DateTime start = DateTime.UtcNow;
			ResponseListModel Responses = App.Responses ?? await Model.Load<ResponseListModel>(false);
			// With no responses at all, neither the reminder nor the forced upload runs.
			if (Responses == null || !Responses.responses.HasItems())
			{
				Log.DebugWrite("DailyService.RunUploadReminder()-> Cancel: No Responses");
				return;
			}
			if (Responses.remind_upload_responses.HasItems())
			{
				string defaultTitle = "Upload Reminder";
				// The default message changes when any response is expired.
				string defaultMessage = Responses.expired_responses.HasItems() ? "Note: You have expired visits that haven't been uploaded! Tap here to view." : "You have started visits that haven't been uploaded - Tap here to view.";
				// The dataTitle and dataMessage extras override the defaults. A missing bundle, a
				// missing key or a blank value falls back to the default.
				string title = bundle?.GetString("dataTitle", defaultTitle) ?? defaultTitle;
				string message = bundle?.GetString("dataMessage", defaultMessage) ?? defaultMessage;
				if (string.IsNullOrWhiteSpace(title))
				{
					title = defaultTitle;
				}
				if (string.IsNullOrWhiteSpace(message))
				{
					message = defaultMessage;
				}

				Intent intent = new Intent(this, typeof(MainActivity));
				// Tapping the notification opens MainActivity with type set to OpenUploads.
				intent.PutExtra("type", "OpenUploads");
				NotificationUtils.Notify(this, title, message, intent, (int)ActionFlag.SyncToServerNotification, null, "isurvey_android_default_channel");
				Log.DebugWrite($"DailyService.RunUploadReminder()-> Reminder notification shown for {Responses.remind_upload_responses.Count} responses");
			}

			// Assignment ids come from every response whose place has a valid assignment id,
			// whether or not a reminder was shown.
			var assignmentIds = Responses.responses.Where(x => x != null && x.place != null && x.place.assignment_non_null._id.IsValid()).Select(x => x.place.assignment_non_null._id).ToList();
			if (assignmentIds.HasItems())
			{
				Log.DebugWrite($"DailyService.RunUploadReminder()-> Start assignment update check for {assignmentIds.Count} assignments");
				DateTime startUpdates = DateTime.UtcNow;
				// Only assignments that the update call returns with should_force_upload set are
				// uploaded; the uploaded count is used only for logging.
				List<AssignmentModel> assignments = (await App.Api.GetAssignmentUpdates(assignmentIds)).AsNotNull().Where(x => x != null && x.should_force_upload).ToList();
				Log.DebugWrite($"DailyService.RunUploadReminder()-> End assignment update check (Found {assignments.Count} assignments to force upload): {Compare.DifferenceUtcString(startUpdates)}");
				if (assignments.HasItems())
				{
					DateTime startUpload = DateTime.UtcNow;
					int responses_uploaded = (await S3Utilities.ForceUploadResponses(assignments.Select(x => x._id).ToList())).AsNotNull().Count(x => x != null && x.is_uploaded);
					Log.DebugWrite($"DailyService.RunUploadReminder()-> End force upload (Uploaded {responses_uploaded} assignments): {Compare.DifferenceUtcString(startUpload)}");
				}
			}

			Log.DebugWrite($"DailyService.RunUploadReminder()-> Ended: {Compare.DifferenceUtcString(start)}");
		}
		

#region Schedule
		public static void Schedule(Context context)
		{
			// An existing alarm is left alone. Because SetSchedule puts the first run a full
			// interval ahead, resetting it on each call would keep pushing that run back.
			if (IsScheduleSet(context))
			{
				return;
			}
			SetSchedule(context);
		}
		private static bool IsScheduleSet(Context context)
		{
			Intent intent = new Intent(context, typeof(DailyService));
			// With NoCreate, GetService returns the matching PendingIntent or null without
			// creating one, which makes this a pure lookup.
			var pendingIntent = PendingIntent.GetService(context, (int)ActionFlag.ServiceDailySchedule, intent, PendingIntentFlags.NoCreate);
			return (pendingIntent != null);
		}
		private static void SetSchedule(Context context)
		{
			Intent intent = new Intent(context, typeof(DailyService));
			// CancelCurrent replaces any matching PendingIntent, and the old alarm is cancelled
			// before the new one is set.
			PendingIntent pendingIntent = PendingIntent.GetService(context, (int)ActionFlag.ServiceDailySchedule, intent, PendingIntentFlags.CancelCurrent);
			AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);

			// The first alarm fires one interval from now; set at 08:00, it first fires at 08:00
			// the next day. Rtc alarms do not wake a sleeping device.
			long fireTime = Java.Util.Calendar.Instance.TimeInMillis + DailyIntervalMs;
			manager.Cancel(pendingIntent);
			manager.SetRepeating(AlarmType.Rtc, fireTime, DailyIntervalMs, pendingIntent);
		}
		public static void CancelSchedule(Context context)
		{
			Intent intent = new Intent(context, typeof(DailyService));
			var pendingIntent = PendingIntent.GetService(context, (int)ActionFlag.ServiceDailySchedule, intent, PendingIntentFlags.NoCreate);
			if (pendingIntent != null)
			{
				AlarmManager manager = (AlarmManager)context.GetSystemService(Context.AlarmService);
				manager.Cancel(pendingIntent);
				// Cancelling the PendingIntent as well as the alarm makes IsScheduleSet report
				// false afterwards, so Schedule can set the alarm again.
				pendingIntent.Cancel();
			}
		}

#endregion

	}
}
