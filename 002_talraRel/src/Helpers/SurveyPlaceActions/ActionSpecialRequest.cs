/*
 * Offers navigation to a request cluster that contains this survey place. Both methods match a
 * cluster entry on survey id, place id and slot id, the same test ActionRequest runs before its
 * own cluster prompt; when the survey place has no slot the compared slot id is null.
 */
using Survey.Helper;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionSpecialRequest : SurveyPlaceAction
    {
        public ActionSpecialRequest()
        {
            action = "View Special Request Offer";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // Any missing or empty cluster source makes the action unavailable before matching
            // runs.
            if (surveyPlace == null) return false;

            if (App.Surveys == null) return false;

            if (App.Surveys.request_clusters == null) return false;

            if (App.Surveys.request_clusters.Count <= 0) return false;

            // Check if survey is eligible for request cluster
            return App.Surveys.request_clusters.Any(x => x.survey_places != null && x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == surveyPlace.survey._id && y.place_id == surveyPlace.place._id && y.assignment_slot_id == surveyPlace.assignment_slot?._id));
        }

        public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            // Matching here uses the same survey, place and slot ids as the availability check.
            if (App.Surveys.request_clusters.Any(x => x.survey_places != null && x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == surveyPlace.survey._id && y.place_id == surveyPlace.place._id && y.assignment_slot_id == surveyPlace.assignment_slot?._id)))
            {
                // When several clusters match, the first in list order is opened.
                var cluster = App.Surveys.request_clusters.First(x => x.survey_places != null && x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == surveyPlace.survey._id && y.place_id == surveyPlace.place._id && y.assignment_slot_id == surveyPlace.assignment_slot?._id));

                await page.Navigation.PushAsync(new RequestClusterPage(cluster._id, false), App.ShouldAnimate);
            }

            // Returns false whether or not navigation happened.
            return false;
        }
    }
}
