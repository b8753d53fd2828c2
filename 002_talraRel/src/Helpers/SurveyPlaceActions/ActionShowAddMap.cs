/*
 * Opens the place in the device maps app. The second argument to OpenMap is false for a plain map
 * and true for driving directions. Directions are offered only before a response exists or while
 * the response is a revision.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionShowMap : SurveyPlaceAction
    {
        public override Type tab_type => null;

        public ActionShowMap()
        {
            action = "Open in Maps";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return true;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            TrackingHelper.TrackEvent("SurveyPlaceAction", "Map", "Show");
            await Utilities.OpenMap(surveyPlace.place.ToMapsPosition(), false, page);
            return false;
        }
    }

    public class ActionDrivingDirections : SurveyPlaceAction
    {
        public override Type tab_type => null;

        public ActionDrivingDirections()
        {
            action = "Get Directions";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return surveyPlace.response == null || surveyPlace.response.is_revision;
        }

        public async override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            TrackingHelper.TrackEvent("SurveyPlaceAction", "Map", "DrivingDirections");
            await Utilities.OpenMap(surveyPlace.place.ToMapsPosition(), true, page);
			return false;
        }
    }
}
