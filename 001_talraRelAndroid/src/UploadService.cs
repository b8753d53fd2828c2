/*
 * Uploads survey responses in the background, choosing one mode per intent, in this order of
 * precedence: a single named assignment, diagnostics, forced uploads listed by the response model,
 * or a general upload of pending responses. The general mode uses a static owner slot so that only
 * one instance drives it. On Wi-Fi it uploads all media and shows a progress notification; off
 * Wi-Fi it makes a stealth pass of data and thumbnails only. Progress and completion arrive
 * through static S3Utilities events, and OnUploadsEnded unsubscribes from them and frees the owner
 * slot. Each return path is wrapped by the ServiceUtils start and end helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.Runtime;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talraRel.Helpers;
using Survey.Helper;

namespace talraRel.Android
{
    [Service(Name = "com.survey.android.UploadService")]
    [IntentFilter(new[] { "@PACKAGE_NAME@.UploadService" })]
    public class UploadService : IntentService
    {
        #region Public fields and properties

        // Id for the progress and completion notifications posted through NotificationManager; it
        // is kept apart from foregroundId, so those notifications don't replace the foreground
        // one.
        const int notificationId = 50;
        const int foregroundId = 1;

        public static string DATA_UPLOAD_DIAGNOSTICS = "dataUploadDiagnostics";

        // Instance that currently owns the general upload. It is set before the connectivity
        // checks and cleared on their early exits, on the stealth path and in OnUploadsEnded.
        static UploadService sActiveService = null;
        // True while a stealth pass runs, so a later non-Wi-Fi intent exits instead of starting a
        // second pass.
        static bool sActiveStealthUpload = false;
        IBinder binder;

        public NotificationManager notificationManager;
        Notification.Builder notificationBuilder;

        #endregion

        #region IntentService implementation

        // IntentService calls this on a worker thread and treats the work as finished when it
        // returns, so the async upload is waited on here.
        protected override void OnHandleIntent(Intent intent)
        {
            HandleIntentAsync(intent).GetAwaiter().GetResult();
        }

        private async Task HandleIntentAsync(Intent intent)
        {
            // Shared startup runs before any branch reads App state: calendar, foreground
            // notification on O and later, and helper initialisation.
            await ServiceUtils.OnServiceStarting(this, UploadService.foregroundId, "Project Upload in Progress", "Your completed project assignments are currently being uploaded.");

            // A valid assignment id outranks every other mode, including diagnostics.
            string dataAssignmentId = intent?.GetStringExtra("dataAssignmentId");
            if (Utilities.IsValid(dataAssignmentId))
            {
                Log.DebugWrite($"UploadService.OnHandleIntent()-> Uploading assignment {dataAssignmentId}");

                await UploadAssignment(dataAssignmentId);

                ServiceUtils.OnServiceEnding(this);

                return;
            }

            // Loads responses only when none are in memory yet; every later branch reads
            // App.Responses.
            if (App.Responses == null)
            {
                App.Responses = await Model.Load<ResponseListModel>(true);
            }

            if (intent != null && intent.GetBooleanExtra(DATA_UPLOAD_DIAGNOSTICS, false))
            {
                Log.DebugWrite($"UploadService.OnHandleIntent()-> Uploading diagnostics");

                await S3Utilities.UploadDiagnostics(true);
                await App.Api.DiagnosticsSent(App.User, true);

                ServiceUtils.OnServiceEnding(this);

                return;
            }

            // Forced uploads are handled before the pending count, and each response is mapped to
            // its place_assignment_id.
            List<SurveyModel> forceUploadResponses = App.Responses?.should_force_upload_responses;
            if (forceUploadResponses.HasItems())
            {
                Log.DebugWrite($"UploadService.OnHandleIntent()-> Force uploading {forceUploadResponses.Count} assignments.");

                await UploadAssignments(forceUploadResponses.Select(x => x.place_assignment_id).ToList());

                ServiceUtils.OnServiceEnding(this);

                return;
            }

            // Pending means flagged should_upload with data or media still missing. For example,
            // three flagged responses with one fully uploaded gives 2; with none pending, the
            // scheduled alarm is cancelled as well.
            int remainingResponsesToUpload = App.Responses?.responses.Count(x => x.should_upload && (!x.data_uploaded || !x.media_uploaded)) ?? 0;
            if (remainingResponsesToUpload == 0)
            {
                ServiceUtils.OnServiceEnding(this);
                KillService();
                return;
            }

            // Another instance owns the general upload, so this one exits.
            if (sActiveService != null)
            {
                ServiceUtils.OnServiceEnding(this);
                return;
            }

            // Ownership is claimed here, and each early exit below clears it again unless
            // listeners are attached to release it later.
            sActiveService = this;

            // An upload is already running, so attaching listeners lets this instance show its
            // progress and free ownership through OnUploadsEnded.
            if (App.UploadInProgress)
            {
                addUploadListeners();
                ServiceUtils.OnServiceEnding(this);
                return;
            }

            var connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
            var activeConnection = connectivityManager.ActiveNetworkInfo;

            if ((activeConnection == null) || !activeConnection.IsConnected)
            {
                sActiveService = null;
                ServiceUtils.OnServiceEnding(this);
                return;
            }

            bool isOnWifi = activeConnection.Type == ConnectivityType.Wifi && activeConnection.IsConnected;
            // Off Wi-Fi while a stealth pass is already running, nothing more is started.
            if (!isOnWifi && sActiveStealthUpload)
            {
                sActiveService = null;
                ServiceUtils.OnServiceEnding(this);
                return;
            }

            Notification notification = null;

            // Below O, ServiceUtils posts no foreground notification, so a progress notification
            // is built here; it is posted only on the Wi-Fi path.
            if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
            {
                PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 100, new Intent(this, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);

                this.notificationBuilder = new Notification.Builder(this)
                    .SetContentTitle("Project Upload in Progress")
                    .SetContentText("Your completed project assignments are currently being uploaded.")
                    .SetProgress(100, 0, false)
                    .SetContentIntent(resultPendingIntent)
                    .SetSmallIcon(Resource.Drawable.icon_48x48);

                // API levels below 16 have no Build(), so the older Notification property is used
                // instead.
                if ((int)Build.VERSION.SdkInt < 16)
                    notification = this.notificationBuilder.Notification;
                else
                    notification = this.notificationBuilder.Build();

                notificationManager = GetSystemService(NotificationService) as NotificationManager;
            }

            // Same filter as the pending count above, now collected for the upload.
            List<SurveyModel> filterResponses = App.Responses.responses.Where(response => response.should_upload && (!response.data_uploaded || !response.media_uploaded)).ToList();

            if (isOnWifi)
            {
                // The notification is posted here only below O; listeners are attached either way,
                // so progress is shown and ownership is released when uploads end.
                if (notification != null)
                {
                    notificationManager.Notify(UploadService.notificationId, notification);
                }

                addUploadListeners();

                // The timing helper wraps the upload, so the GAHelper timing callback covers the
                // whole call.
                using (var _ = new TimeTrackingHelper(x => App.GAHelper?.TrackTiming(nameof(UploadService), x, "Upload"), "UploadService.Upload"))
                {
                    Log.Write($"UploadService.OnHandleIntent()-> Background upload START");

                    // On Wi-Fi, all media is uploaded, not just thumbnails.
                    await S3Utilities.UploadResponses(filterResponses, S3Utilities.MediaUploadRule.ALL, isInBackground: true, uploadMethod: S3Utilities.UploadMethod.background);

                    Log.Write($"UploadService.OnHandleIntent()-> Background upload FINISH");
                }
            }
            else
            {
                // Keeps responses still missing thumbnails or data. A response with both of these
                // uploaded but full media still missing is left out and waits for Wi-Fi.
                List<SurveyModel> stealthResponses = filterResponses.Where(response => !response.thumbnails_uploaded || !response.data_uploaded).ToList();

                // No listeners are attached on this path, so ownership is released at once; the
                // stealth flag is what blocks a concurrent non-Wi-Fi pass.
                sActiveService = null;
                sActiveStealthUpload = true;

                if (stealthResponses.HasItems())
                {
                    using (var _ = new TimeTrackingHelper(x => App.GAHelper?.TrackTiming(nameof(UploadService), x, "Upload", "Stealth"), "UploadService.Upload Stealth"))
                    {
                        Log.Write($"UploadService.OnHandleIntent()-> Background upload START stealth");

                        await S3Utilities.UploadResponses(stealthResponses, S3Utilities.MediaUploadRule.THUMBNAILS, stealth: true, isInBackground: true, uploadMethod: S3Utilities.UploadMethod.background);

                        Log.Write($"UploadService.OnHandleIntent()-> Background upload FINISH stealth");
                    }
                }

                sActiveStealthUpload = false;
            }

            ServiceUtils.OnServiceEnding(this);
        }

        public override void OnDestroy()
        {
            // Releases the database helper that MainActivity set up for this service.
            MainActivity.DisposeDbHelper(this);

            base.OnDestroy();
        }
        #endregion

        #region Private methods

        Task UploadAssignment(string assignmentId)
        {
            var assignments = new List<string>() { assignmentId };

            return UploadAssignments(assignments);
        }

        async Task UploadAssignments(List<string> assignments)
        {
            // Skips the call while a requested-assignments upload is already active, so a second
            // intent does not start a duplicate.
            if (S3Utilities.IsUploadRequestedAssignmentsTaskActive)
            {
                return;
            }

            await S3Utilities.ForceUploadResponses(assignments);
        }

        // The events are static, so this instance stays referenced and keeps receiving events
        // until removeUploadListeners runs.
        private void addUploadListeners()
        {
            S3Utilities.OnTotalUploadProgress += OnTotalUploadProgress;
            S3Utilities.OnUploadStarted += OnUploadStarted;
            S3Utilities.OnUploadCompleted += OnUploadCompleted;
            S3Utilities.OnUploadsEnded += OnUploadsEnded;
        }

        private void removeUploadListeners()
        {
            S3Utilities.OnTotalUploadProgress -= OnTotalUploadProgress;
            S3Utilities.OnUploadStarted -= OnUploadStarted;
            S3Utilities.OnUploadCompleted -= OnUploadCompleted;
            S3Utilities.OnUploadsEnded -= OnUploadsEnded;
        }

        // The builder can still be null here, for example on O and later, or when listeners were
        // attached at the in-progress check. It is then created, and the percentage (0 to 100) is
        // posted under notificationId.
        public void OnTotalUploadProgress(StreamTransferProgressArgs progress)
        {
            notificationManager = GetSystemService(NotificationService) as NotificationManager;

            if (this.notificationBuilder == null)
            {
                PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 100, new Intent(this, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);

                this.notificationBuilder = new Notification.Builder(this)
                    .SetContentTitle("Project Upload in Progress")
                    .SetContentText("Your completed project assignments are currently being uploaded.")
                    .SetProgress(100, 0, false)
                    .SetContentIntent(resultPendingIntent)
                    .SetSmallIcon(Resource.Drawable.icon_48x48);
            }

            if (this.notificationBuilder != null && notificationManager != null)
            {
                notificationBuilder.SetProgress(100, progress.PercentDone, false);

                Notification notification = null;

                if ((int)Build.VERSION.SdkInt < 16)
                    notification = this.notificationBuilder.Notification;
                else
                    notification = this.notificationBuilder.Build();

                notificationManager.Notify(UploadService.notificationId, notification);
            }
        }

        public void OnUploadStarted(List<SurveyModel> responses)
        {
        }

        public void OnUploadsEnded()
        {
            removeUploadListeners();

            sActiveService = null;
        }

        // Counts results whose source response now has both data and media uploaded, then replaces
        // the progress notification with an auto-cancelling summary.
        public void OnUploadCompleted(List<ModelSummary> results, int fullyUploaded)
        {
            int selectedCount = 0;

            foreach (var summary in results)
            {
                var response = (SurveyModel)summary.source;

                if (response != null && response.data_uploaded && response.media_uploaded)
                {
                    selectedCount++;
                }
            }

            PendingIntent resultPendingIntent = PendingIntent.GetActivity(this, 100, new Intent(this, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);

            this.notificationBuilder = new Notification.Builder(this)
                .SetContentTitle("Project Upload Completed")
                .SetContentText($"{selectedCount} of your project assignments were uploaded.")
                .SetSmallIcon(Resource.Drawable.icon_48x48)
                .SetContentIntent(resultPendingIntent)
                .SetAutoCancel(true);

            Notification notification = null;

            if ((int)Build.VERSION.SdkInt < 16)
                notification = this.notificationBuilder.Notification;
            else
                notification = this.notificationBuilder.Build();

            notificationManager = GetSystemService(NotificationService) as NotificationManager;

            if (notificationManager != null)
            {
                notificationManager.Notify(UploadService.notificationId, notification);
            }

            // With nothing pending left, the scheduled upload alarm is cancelled.
            int count = App.Responses.responses.Where(x => x.should_upload && (!x.data_uploaded || !x.media_uploaded)).ToList().Count;
            if (count == 0)
            {
                KillService();
            }
        }

        // Rebuilds a pending intent with the UPLOAD request code and this service's intent, so it
        // matches a scheduled alarm's intent; the alarm and the pending intent are then both
        // cancelled.
        void KillService()
        {
            var intent = new Intent(this, typeof(UploadService));
            var pendingIntent = PendingIntent.GetService(this, MainActivity.PendingServiceId.UPLOAD, intent, PendingIntentFlags.CancelCurrent);
            AlarmManager service = base.GetSystemService(Context.AlarmService) as AlarmManager;

            if (pendingIntent != null)
            {
                service.Cancel(pendingIntent);
                pendingIntent.Cancel();
            }
        }

        #endregion

        #region Overrides

        // Each bind creates a new binder that hands the client this instance.
        public override IBinder OnBind(Intent intent)
        {
            binder = new UploadServiceBinder(this);

            return binder;
        }

        #endregion
    }
}
