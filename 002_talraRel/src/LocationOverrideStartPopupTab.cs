/*
 * Asks the user why their location is inaccurate, then starts the work anyway, either for a plain
 * assignment or for a survey place. Tapping Start checks the reason, picks the path and disables
 * the tab's children. It then sends the reason to the API through SendReason and passes the same
 * text to the start action. Finally it re-enables the UI, dismisses the popup and records a
 * tracking event. The send result only feeds that event, so a failed send never blocks the start.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using talraRel.Helpers;
using Survey.Helper;
using System.Threading.Tasks;

namespace talraRel
{
    public class LocationOverrideStartPopupTab : SimplePopupTab
    {
        private AssignmentModel assignment;
        private ISurveyPlace surveyPlace;
        private CustomEditor reasonText;
        /// <summary>
        /// An optional listener. Only the survey place path calls Completed on it, and the
        /// null-conditional call lets callers pass null.
        /// </summary>
        private ILocationOverrideCallback callback;

        public LocationOverrideStartPopupTab(CustomPage page, AssignmentModel assignment, ISurveyPlace surveyPlace, ILocationOverrideCallback callback) : base(page)
        {
            this.callback = callback;
            this.assignment = assignment;
            this.surveyPlace = surveyPlace;
            this.Padding = 20;

            this.Children.Add(new CustomLabel(UI.Styles.LabelCondensedLarge) { Text = "Please explain reasons for inaccurate location." });
            // iOS gets the Chat keyboard and other platforms get the plain text keyboard. The
            // height of 200 leaves room for a reason of several lines.
            this.reasonText = new CustomEditor { Style = UI.Styles.EditorDefault, Keyboard = App.IsIos ? Keyboard.Chat : Keyboard.Text, HeightRequest = 200 };
            var startButton = new CustomButton
            {
                Text = "Start",
                IsBanner = true,
                Command = new Command(async () => { await Start(); })
            };


            this.Children.Add(this.reasonText);
            this.Children.Add(startButton);
            this.UpdateLayout();
        }

        private async Task Start()
        {
            // Null or empty text stops here with an alert. Text made only of spaces is not empty,
            // so it passes this check.
            if (string.IsNullOrEmpty(reasonText.Text))
            {
                await page.DisplayAlert("Error", "Please explain reasons for inaccurate location to start the assignment.", "OK");
                return;
            }

            // The assignment path runs only when no survey place was given. When both are present,
            // the survey place path is the one that runs.
            if (surveyPlace == null && assignment != null)
            {
                var action = new ActionStartAssignment();
                if (action.IsActionAvailable(assignment))
                {
                    UI.Busy(page);
                    // Disabling every child before the awaits keeps the Start button from being
                    // tapped again while the request and the action are running.
                    DisableUI();
                    var sent_request = await SendReason();
                    action.location_override_reason = reasonText.Text;
                    await action.OnActionSelected(assignment, page);
                    UI.NotBusy(page);
                    EnableUI();
                    page.DismissPopup();
                    TrackingHelper.TrackEvent("Assignment Started With Inaccurate Location", new Dictionary<string, string> { { "survey_id", assignment.survey_id }, { "place_id", assignment.place_id }, { "user_id", App.User?._id }, { "emailed_request", sent_request.ToString() } });
                    return;
                }
            }
            else if (surveyPlace != null && surveyPlace.place != null)
            {


                var action = new Helpers.SurveyPlaceActions.ActionStart();
                if (action.IsActionAvailable(surveyPlace))
                {
                    if (page != null) UI.Busy(page);
                    DisableUI();
                    var sent_request = await SendReason();
                    action.location_override_reason = reasonText.Text;
                    await action.OnActionSelected(surveyPlace, page);
                    if (page != null) UI.NotBusy(page);
                    EnableUI();
                    this.callback?.Completed();
                    page.DismissPopup();
                    TrackingHelper.TrackEvent("Assignment Started With Inaccurate Location", new Dictionary<string, string> { { "survey_id", surveyPlace.survey?._id }, { "place_id", surveyPlace.place?._id }, { "user_id", App.User?._id }, { "emailed_request", sent_request.ToString() } });
                    return;
                }
            }

            // Reached when neither object can be used or the chosen action reports it is not
            // available, for example a survey place whose place is null.
            await page.DisplayAlert("Error", "Could not start assignment. Please Contact Support.", "OK");
        }

        private void DisableUI()
        {
            if(base.Children.HasItems())
            {
                foreach (var child in base.Children) child.IsEnabled = false;
            }
        }

        private void EnableUI()
        {
            if (base.Children.HasItems())
            {
                foreach (var child in base.Children) child.IsEnabled = true;
            }
        }

        private async Task<bool> SendReason()
        {
            string survey_id = string.Empty;
            string place_id = string.Empty;

            // Survey place ids take priority over assignment ids, matching the order used in
            // Start. With neither source, both ids stay empty and the method returns false without
            // calling the API.
            if(surveyPlace != null && surveyPlace.place != null)
            {
                survey_id = surveyPlace.place.survey_id;
                place_id = surveyPlace.place._id;
            }
            else if(assignment != null)
            {
                survey_id = assignment.survey_id;
                place_id = assignment.place_id;
            }

            if (string.IsNullOrEmpty(survey_id) || string.IsNullOrEmpty(place_id) || string.IsNullOrEmpty(reasonText.Text)) return false;

            try
            {
                var response = await App.Api.LocationOverrideAssignmentStart(survey_id, place_id, reasonText.Text);
                // Returns the server's success flag. Any exception is tracked as an error and
                // reported as false, so Start carries on either way.
                return response.success;
            }
            catch(Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.ERROR);
                return false;
            }

        }
    }
}
