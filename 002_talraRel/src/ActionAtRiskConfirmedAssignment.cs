/*
 * Shows the inherited confirmed action only for assigned assignments whose at-risk status is
 * already confirmed.
 */
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
    public class ActionAtRiskConfirmedAssignment : ActionConfirmedAssignment
    {
        public override bool IsActionAvailable(AssignmentModel context)
        {
            return context.is_assigned && context.at_risk_confirmed;
        }
    }
}
