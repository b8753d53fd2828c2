/*
 * Removes a user's work on a survey place: either a submitted response, or an assignment that was
 * reserved, claimed or requested. Each action confirms with the user first and then calls the API.
 * The boolean it returns tells the caller whether the view needs refreshing. The three
 * assignment-removal classes share one OnActionSelected, and only their availability rules and
 * action label differ.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Toasts;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionDelete : SurveyPlaceAction
    {
        public ActionDelete()
        {
            action = "Delete";
        }

        /// <summary>
        /// Offered only when a response exists and the place is not a parent.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            bool is_valid = surveyPlace.response != null && !surveyPlace.is_parent;
            return is_valid;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            bool should_refresh = false;

            bool should_delete = await page.DisplayAlert("Delete?", "Are you sure you want to delete this response?", "Yes", "No", true, override_text: $"Response delete requested. survey id: {surveyPlace.survey._id}, place id: {surveyPlace.place._id}, assignment id: {surveyPlace.assignment._id}");

            // Declining the prompt leaves should_refresh false and nothing is sent.
            if (should_delete)
            {
                UI.Busy(page);
                // The API result alone decides whether the caller refreshes.
                should_refresh = await API.RequestDeleteResponse(surveyPlace.survey, surveyPlace.place, surveyPlace.assignment);
                UI.NotBusy(page);

                // Geofencing is set again from the current nearby places after the delete,
                // whatever the API returned.
                if (App.Surveys != null)
                    App.DeviceInfo?.SetGeofencing(App.Surveys.nearby_places);
            }

            return should_refresh;
        }
    }

    public class ActionDeleteReservation : SurveyPlaceAction
    {
        public ActionDeleteReservation()
        {
            this.action = "Remove Job";
        }

        /// <summary>
        /// Offered when there is no response, the assignment or its slot is assigned, and the
        /// survey requires a request. ActionDeleteClaim covers the same case for surveys that do
        /// not require a request.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.response == null &&
                   (surveyPlace.assignment.is_assigned || (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_assigned)) &&
                   surveyPlace.survey.is_request_required &&
                   !surveyPlace.is_parent;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

            bool should_refresh = false;

            // Nothing happens unless UI.ConnectedMsg reports a connection.
            if (await UI.ConnectedMsg(page))
            {
                // The wording depends on the action label. With "Remove Request" it asks "Are you
                // sure you want to remove this requested job?". Any other label adds the rating
                // warning in front and ends with "job?".
                if (await page.DisplayAlert(action, (action == "Remove Request" ? "" : "Removing assignments may effect your user rating. ") + "Are you sure you want to remove this " + (action == "Remove Request" ? "requested job?" : "job?"), "Yes", "No", true, override_text: $"Assignment delete requested, survey id: {surveyPlace.survey._id}, place id: {surveyPlace.place._id}, assignment id: {surveyPlace.assignment._id}"))
                {
                    UI.Busy(page);
                    var response = await App.Api.UnReserve(surveyPlace.survey, surveyPlace.place, surveyPlace.assignment, "action_delete_reservation");
                    // The unreserve response is handed to ProcessAssignmentUnreserve, which
                    // decides whether to refresh.
                    should_refresh = await PlaceClickUtilities.ProcessAssignmentUnreserve(page, surveyPlace.assignment, surveyPlace.place, surveyPlace.assignment_slot, response, true);
                    UI.NotBusy(page);
                }
            }


            return should_refresh;
        }
    }

    public class ActionDeleteClaim : ActionDeleteReservation
    {
        public ActionDeleteClaim()
        {
            this.action = "Remove Job";
        }

        /// <summary>
        /// The same as the base class, except that the survey must not require a request, so the
        /// two classes never apply to the same place.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.response == null && (surveyPlace.assignment.is_assigned || (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_assigned)) && !surveyPlace.survey.is_request_required && !surveyPlace.is_parent;
        }
    }

    public class ActionDeleteRequest : ActionDeleteReservation
    {
        public ActionDeleteRequest()
        {
            this.action = "Remove Request";
        }

        /// <summary>
        /// Offered while the assignment is requested but not assigned, or its slot is not assigned,
        /// and no response exists yet.
        /// </summary>
        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.response == null && (!surveyPlace.assignment.is_assigned || (surveyPlace.assignment_slot != null && !surveyPlace.assignment_slot.is_assigned)) && surveyPlace.assignment.is_requested && !surveyPlace.is_parent;
        }
    }
}
