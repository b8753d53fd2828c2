/*
 * Offers the "Continue Survey" action for a survey with no places, no place and no message flag,
 * once a stored response exists for the survey alone. Selecting it runs the inherited view
 * behaviour.
 */
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel.Helpers.SurveyActions
{
    public class ActionContinueSurvey : ActionViewSurvey
    {
        public ActionContinueSurvey()
        {
            this.action = "Continue Survey";
        }

        public override bool IsActionAvailable(SurveyModel survey)
        {
            return survey.places.HasItems() == false && survey.place == null && survey.is_msg == false && App.Responses != null && App.Responses.Contains(survey, (PlaceModel)null, (AssignmentModel)null);
        }     

        public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
        {
            return await base.OnActionSelected(survey, page);
        }
    }
}
