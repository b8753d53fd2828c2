/*
 * Marks a place as unable to request while the user waits in line, setting its display text as a
 * side effect of the availability check. IsActionAvailable writes action_title and action_subtitle
 * on this instance, so the text shown reflects the last place checked.
 */
using UI = talraRel.UI;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionRequestDisabledInLine : DisabledAction
    {
        public ActionRequestDisabledInLine()
        {
            action_title = "Requested";
            action = "Unable to Request (Waiting in line)";
            action_subtitle = "(Waiting in line)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.response == null)
            {
                if ((surveyPlace.assignment.is_requested && surveyPlace.assignment.is_waitlisted) || 
                    (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_requested && surveyPlace.assignment_slot.is_waitlisted))
                {
                    if (!surveyPlace.is_parent)
                    {
                        // A waitlisted slot takes priority and shows Filled even when the
                        // assignment is also waitlisted; otherwise the waitlisted assignment gives
                        // Requested.
                        if (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_requested &&
                            surveyPlace.assignment_slot.is_waitlisted)
                        {
                            action_title = "Filled";
                            action_subtitle = "All stores have been assigned. You are still waiting in line in case a visit becomes available.";

                            return true;
                        }
                        else
                        {
                            action_title = "Requested";
                            action_subtitle = "(Waiting in line)";
                            return true;
                        }
                    }
                }
            }

            // Only the title is reset on a false result; action_subtitle keeps whatever the last
            // true result set.
            action_title = "Requested";
            return false;
        }
    }
}
