/*
 * Base for start actions that are listed but not selectable. It titles itself "Unable to Start",
 * and selecting it completes with false and no other effect.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public abstract class DisabledAction : SurveyPlaceAction
    {
        public override bool is_action_selectable { get { return false; } }

        protected DisabledAction()
        {
            action_title = "Unable to Start";
        }

        public override Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
        {
            return Task.FromResult(false);
        }
    }
}
