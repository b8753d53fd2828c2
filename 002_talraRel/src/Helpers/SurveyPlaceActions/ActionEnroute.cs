/*
 * Lets the user say they are heading to a place. It sends an "enroute" location report with the
 * current position and shows a toast naming the place address. It is offered only when the survey
 * enables it, no response exists, and the job is assigned or does not need to be claimed.
 */
using Xamarin.Forms;
using System;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionEnroute : SurveyPlaceAction
    {
        public override Type tab_type => typeof(PlacePopupTab);

        public ActionEnroute()
        {
            action = "On My Way!";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required) &&
                    surveyPlace.response == null && surveyPlace.survey.is_enroute_enabled && !surveyPlace.is_parent;
        }

        /// <summary>
        /// Neither the location send nor the toast is awaited, and the task that is returned is
        /// already completed with false.
        /// </summary>
        public override System.Threading.Tasks.Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            var notificator = DependencyService.Get<Plugin.Toasts.IToastNotificator>();
            App.Api.SendLocation("enroute", App.Position, surveyPlace.place, surveyPlace.survey, surveyPlace.assignment);
            // An empty or null address falls back to "this location".
            string place = string.IsNullOrEmpty(surveyPlace.place.address) ? "this location" : surveyPlace.place.address;
            notificator.Notify(Plugin.Toasts.ToastNotificationType.Info, "On My Way!", string.Format("You've notified Fieldwise.example that you're on your way to {0}.", place), TimeSpan.FromSeconds(6));
            return System.Threading.Tasks.Task.FromResult(false);
        }
    }
}
