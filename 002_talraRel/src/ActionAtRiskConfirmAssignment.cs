/*
 * Limits the inherited confirm action to assigned assignments whose at-risk status is not yet
 * confirmed.
 */
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
    public class ActionAtRiskConfirmAssignment : ActionConfirmAssignment
    {
        public override bool IsActionAvailable(AssignmentModel context)
        {
            return context.is_assigned && !context.at_risk_confirmed;
        }
    }
}
