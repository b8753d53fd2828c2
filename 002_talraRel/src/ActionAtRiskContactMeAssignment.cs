/*
 * Limits the inherited contact-me action to assigned assignments whose at-risk status is not yet
 * confirmed.
 */
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
    public class ActionAtRiskContactMeAssignment : ActionContactMeAssignment
    {
        public override bool IsActionAvailable(AssignmentModel context)
        {
            return context.is_assigned && !context.at_risk_confirmed;
        }
    }
}
