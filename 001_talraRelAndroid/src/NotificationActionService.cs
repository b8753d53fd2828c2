/*
 * Handles taps on the assignment-confirmation notification buttons in a background service. It
 * reads the requested action from the intent and makes sure the user and the API client exist. It
 * then sends the confirm or decline to the server and reports the outcome in a notification. On a
 * confirmed success it also marks the cached assignment as confirmed and saves the survey list;
 * when the server gives no result, it reposts the confirmation notification so the user can try
 * again.
 */
using Android.App;
using System.Collections.Generic;

using Survey;
using Survey.Helper;

namespace talraRel.Android
{
    [Service(Name="com.survey.android.NotificationActionService", Exported = false)]
    [IntentFilter(new string[] { "@PACKAGE_NAME@.NotificationActionService" })]
    public class NotificationActionService : IntentService
    {
        // Extra key that carries the action name; ShowAssignmentConfirmNotification sets it on the
        // "On my way!" button intent.
        public const string DATA_ACTION = "dataAction";
        public const string ACTION_CONFIRM_ASSIGNMENT = "actionConfirmAssignment";
        public const string ACTION_NO_CONFIRM_ASSIGNMENT = "actionNoConfirmAssignment";

        protected override void OnHandleIntent(global::Android.Content.Intent intent)
        {
            try
            {
                // Blocks the worker thread until the async work finishes, because IntentService
                // treats the intent as handled once this method returns; any exception is logged,
                // not rethrown.
                HandleIntentAsync(intent).GetAwaiter().GetResult();
            }
            catch (System.Exception e)
            {
                global::Android.Util.Log.Error("NotificationActionService", e.ToString());
            }
        }

        private async System.Threading.Tasks.Task HandleIntentAsync(global::Android.Content.Intent intent)
        {
            string action = string.Empty;
            if (intent != null)
            {
                action = intent.GetStringExtra(DATA_ACTION);
            }
            if (string.IsNullOrEmpty(action))
            {
                return;
            }

            // The service can run without the app UI having loaded anything, so the user is loaded
            // from storage when the static is empty and kept for later calls.
            UserModel user = App.User ?? await Model.Load<UserModel>(false);
            App.User = user;

            App.Api = App.Api ?? new API();

            switch (action)
            {
                case ACTION_CONFIRM_ASSIGNMENT:
                case ACTION_NO_CONFIRM_ASSIGNMENT:
                    string assignmentId = intent.GetStringExtra("dataAssignmentId");

                    if (Utilities.IsValid(assignmentId))
                    {
                        NotificationUtils.Notify(this, "Upcoming Assignment", "Sending your response...", new global::Android.Content.Intent(this, typeof(MainActivity)), NotificationUtils.notificationAssignmentCode, null, NotificationUtils.notificationDefaultChannel, false);

                        // The flag is true for a confirm and false for a decline; a non-empty
                        // reply is treated as success and becomes the notification text.
                        string finalResult = await App.Api.ConfirmAssignments(new List<string> { assignmentId }, action == ACTION_CONFIRM_ASSIGNMENT);

                        if (Utilities.IsValid(finalResult))
                        {
                            NotificationUtils.Notify(this, "Upcoming Assignment", finalResult, new global::Android.Content.Intent(this, typeof(MainActivity)), NotificationUtils.notificationAssignmentCode, null, NotificationUtils.notificationDefaultChannel, false);

                            if (action == ACTION_CONFIRM_ASSIGNMENT)
                            {
                                App.Surveys = App.Surveys ?? await Model.Load<SurveyListModel>(false);

                                AssignmentModel assignment = App.Surveys.GetAssignment(assignmentId);
                                if (assignment != null)
                                {
                                    assignment.confirmation_reqeusted = false;
                                    assignment.confirmed = true;
                                    await App.Surveys.Save(true, false, null, "confirm_assignment_reset");
                                }
                            }
                        }
                        else
                        {
                            NotificationUtils.ShowAssignmentConfirmNotification(this, assignmentId, "Could not confirm at this time. Please try again.");
                        }
                    }
                    break;
            }
        }
    }
}
