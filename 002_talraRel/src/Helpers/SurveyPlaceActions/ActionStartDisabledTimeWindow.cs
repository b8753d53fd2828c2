namespace talraRel.Helpers.SurveyPlaceActions
{
    /// <summary>
    /// Shown in place of a start when the survey blocks starts outside its time window and the time
    /// is outside it.
    /// </summary>
    public class ActionStartDisabledTimeWindow : ActionStartDisabled
    {
        public ActionStartDisabledTimeWindow()
        {
            action = "Unable to Start (Not within time windows)";
            action_subtitle = "(Not in time window)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if ((surveyPlace.response == null) && (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required))
            {
                // Mirrors the time-window condition that makes the start action unavailable.
                if (surveyPlace.place.is_enabled && (!surveyPlace.survey.is_in_time_window && surveyPlace.survey.is_blocking_visit_times))
                {
                    return !surveyPlace.is_parent;
                }
            }
            return false;
        }
    }
}
