/*
 * Reports a pending request as a disabled action for non-parent places without a response whose
 * assignment, or attached slot, is requested but not waitlisted. This is the complement of the
 * waitlisted condition in ActionRequestDisabledInLine.
 */
namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionRequestDisabledPending : DisabledAction
    {
        public ActionRequestDisabledPending()
        {
            action_title = "Requested";
            action = "Unable to Request (Pending request)";
            action_subtitle = "(Pending approval)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.response == null)
            {
                if ((surveyPlace.assignment.is_requested && !surveyPlace.assignment.is_waitlisted) || (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_requested && !surveyPlace.assignment_slot.is_waitlisted))
                {
                    if(!surveyPlace.is_parent) return true;
                }
            }

            return false;
        }
    }
}
