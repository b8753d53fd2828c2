/*
 * Disabled start for entries with no response whose assignment is neither assigned nor requested;
 * parent entries never get it.
 */
namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionStartDisabledNotAssigned : ActionStartDisabled
    {
        public ActionStartDisabledNotAssigned()
        {
            action = "Unable to Start (Not assigned)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return (surveyPlace.response == null) && !surveyPlace.assignment.is_assigned && !surveyPlace.assignment.is_requested && !surveyPlace.is_parent;
        }
    }
}
