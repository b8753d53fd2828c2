using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Base for listed but unselectable assignment actions; selecting one never does anything.
    /// </summary>
    public abstract class DisabledAssignmentAction : AssignmentAction
    {
        public override bool is_action_selectable { get { return false; } }

        protected DisabledAssignmentAction()
        {
            action_title = "Unable to Start";
        }

        public override Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            return Task.FromResult(false);
        }
    }
}
