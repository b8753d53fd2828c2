/*
 * Reports a disabled Too Early action for a non-parent place without a response whose attached
 * slot is requestable but excluded by the survey limit, the same exclusion that makes
 * ActionRequest unavailable.
 */
namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionRequestDisabledTooEarly : DisabledAction
    {
        public ActionRequestDisabledTooEarly()
        {
            action_title = "Request";
            action = "Unable to Request (Too Early)";
            action_subtitle = "(Too Early to Request)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            if (surveyPlace.response == null)
            {
                if (surveyPlace.assignment_slot != null && surveyPlace.assignment_slot.is_requestable && surveyPlace.assignment_slot.request_excluded_by_survey_limit)
                {
                    if(!surveyPlace.is_parent) return true;
                }
            }

            return false;
        }
    }
}
