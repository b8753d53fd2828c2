using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Opens the project of the assignment; offered only while that project is downloaded.
    /// </summary>
    public class ActionViewAssignmentProject : AssignmentAction
    {
        public ActionViewAssignmentProject()
        {
            action = "Project Info";
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            return assignment.assignment_survey != null;
        }

        public async override Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            // The two false flags go to SurveyPage as they stand.
            await page.Navigation.PushAsync(new SurveyPage(assignment.assignment_survey, false, false), App.ShouldAnimate);

            return false;
        }
    }
}
