/*
 * Lets the user ask for more time on an assigned job with an expiring place. The user picks one of
 * the survey's allowed extension times, the request is sent to the API, and the reply's status
 * decides the toast. An approved request also moves the local deadlines. The two classes split on
 * probation: users on probation see a disabled variant that only explains the restriction, and a
 * null user counts as not on probation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;
using Plugin.Toasts;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionExtendDeadline : SurveyPlaceAction
    {
        public ActionExtendDeadline()
        {
            action = "Extend Deadline";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.assignment.is_assigned &&
                   surveyPlace.survey.allow_extension_requests &&
                   surveyPlace.place.has_expiration &&
                   surveyPlace.survey.extension_times.HasItems() &&
                   !surveyPlace.is_parent &&
                   !surveyPlace.assignment.waiting_for_shipment &&
                   (App.User == null || !App.User.is_on_probation);
        }

        /// <summary>
        /// Builds display strings from extension_times and maps the chosen string back to the
        /// TimeSpan at the same index. Picking Cancel or dismissing the sheet gives an index of -1
        /// and returns false. If two times format to the same string, the first one wins.
        /// </summary>
        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            TimeSpan extension_time = new TimeSpan();
            var notificator = DependencyService.Get<IToastNotificator>();
            bool should_refresh = false;

            var timeStrings = surveyPlace.survey.extension_times?.Select(t => t.ToDHMString()).ToArray();
            var result = await page.DisplayActionSheet("Please select the extension time you would like to request.", "Cancel", null, timeStrings);

            if (timeStrings != null && timeStrings.Count() > 0)
            {
                var index = Array.IndexOf(timeStrings, result);
                if (index != -1)
                {
                    extension_time = surveyPlace.survey.extension_times[index];
                }
                else
                {
                    return false;
                }
            }

            // A zero TimeSpan means nothing was chosen. This happens when the survey has no
            // extension times, in which case no request is made and false is returned.
            if (extension_time != new TimeSpan())
            {
                // The same dimension list is extended with the response status, so the response
                // event and the logged action carry both the time and the outcome.
                List<CustomDimension> extras = CustomDimension.GetModelDimensions(surveyPlace.survey, surveyPlace.place, surveyPlace.assignment);
                extras.Add(new CustomDimension(CustomDimensionType.extension_time, extension_time.ToString()));

                App.GAHelper?.TrackEvent("Assignment Extensions", "Request", extension_time.ToString(), 0, extras.ToArray());

                AssignmentExtensionModel extension_response = await App.Api.RequestExtenstion(surveyPlace.survey, surveyPlace.place, extension_time, surveyPlace.assignment, "action_extend_deadline");

                extras.Add(new CustomDimension(CustomDimensionType.extension_response, extension_response.status));
                App.GAHelper?.TrackEvent("Assignment Extensions", "Response", extension_time.ToString(), 0, extras.ToArray());
                App.Api.LogAction($"Extension Response - {extension_response.status}, {extension_response.declined_message}", extras.ToArray());

                // Only "Approved" and "Declined" are specific statuses. An empty status is treated
                // as a send error, and any other value as pending.
                if (extension_response.status == "Approved")
                {
                    // The deadline is shifted locally instead of being reloaded. For example, an
                    // end time of 17:00 with a one-day extension becomes 17:00 the next day. The
                    // revision deadline moves by the same amount when there is one.
                    surveyPlace.assignment.end_time += extension_time;
                    if (surveyPlace.assignment.has_revision_expiration)
                    {
                        surveyPlace.assignment.revision_end_time += extension_time;
                    }

                    should_refresh = true;

                    notificator.Notify(ToastNotificationType.Success, "Extension Approved", "Your extension request has been approved! Please complete the project by the new deadline (failure to do so may affect your chances of being assigned other stores).", TimeSpan.FromSeconds(8));
                }
                else if (extension_response.status == "Declined")
                {
                    var description = string.IsNullOrEmpty(extension_response.declined_message) ? "Your extension request has been denied." : extension_response.declined_message;

                    notificator.Notify(ToastNotificationType.Error, "Extension Declined", description, TimeSpan.FromSeconds(6));
                }
                else if (string.IsNullOrEmpty(extension_response.status))
                {
                    notificator.Notify(ToastNotificationType.Error, "Extension Request Error", "There was an error sending your extension request. Please try again.", TimeSpan.FromSeconds(6));
                }
                else
                {
                    notificator.Notify(ToastNotificationType.Info, "Extension Requested", "Your extension request has been sent. You will be notified when the request has been approved or declined.", TimeSpan.FromSeconds(6));
                }
            }

            return should_refresh;
        }
    }

    public class ActionExtendDeadlineDisabled : SurveyPlaceAction
    {
        public ActionExtendDeadlineDisabled()
        {
            action = "Extend Deadline (Disabled)";
        }

        /// <summary>
        /// The same conditions as ActionExtendDeadline, except that a user must exist and be on
        /// probation.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.assignment.is_assigned &&
                    surveyPlace.place.has_expiration &&
                    surveyPlace.survey.allow_extension_requests &&
                    surveyPlace.survey.extension_times.HasItems() &&
                   !surveyPlace.is_parent &&
                   !surveyPlace.assignment.waiting_for_shipment &&
                    (App.User != null && App.User.is_on_probation);
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            var notificator = DependencyService.Get<IToastNotificator>();
            await notificator.Notify(ToastNotificationType.Error, "Extend Deadline Disabled", "Your account is currently on probation, so deadline extensions have been disabled. Please reach out directly from the Messages page if you need to extend one of your assignments.", TimeSpan.FromSeconds(8));

            return false;
        }
    }
}
