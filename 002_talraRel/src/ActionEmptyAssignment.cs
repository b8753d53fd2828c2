using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Last entry of an action list: always available, with no title and nothing to select, so a
    /// row that no other action applies to still gets a (blank) preferred action.
    /// </summary>
    public class ActionEmptyAssignment : AssignmentAction
    {
        public override bool is_action_selectable { get { return false; } }

        public ActionEmptyAssignment()
        {
            action = string.Empty;
        }

        public override bool IsActionAvailable(AssignmentModel assignment)
        {
            return true;
        }

        public override Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
        {
            return Task.FromResult(false);
        }
    }
}
