using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    /// <summary>
    /// Offered when an existing response still needs uploading.
    /// </summary>
    public class ActionUpload : SurveyPlaceAction
    {
        public ActionUpload()
        {
            action = "Upload";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required)
            {
                if ((surveyPlace.response != null) && surveyPlace.response.should_upload)
                {
                    return !surveyPlace.is_parent;
                }
            }
            return false;
        }

        public override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            App.RootPage.NavigateToPage(new UploadPage());
            // Returns false after navigating, so callers do not treat it as a started response.
            return Task.FromResult(false);
        }
    }
}
