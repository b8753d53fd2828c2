namespace talraRel.Helpers.SurveyPlaceActions
{
    /// <summary>
    /// Shown when the survey requires being nearby and the place is farther than 2000 m.
    /// </summary>
    public class ActionStartDisabledNotInRadius : ActionStartDisabled
    {
        public ActionStartDisabledNotInRadius()
        {
            action = "Unable to Start (Not close to store)";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // Parent allows us to handle situations where the visit has a visit profile
            if (surveyPlace.is_parent)
                return false;
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if ((surveyPlace.response == null) && (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required))
            {
                // Without a known position no refusal is shown; the start action checks distance
                // again when chosen.
                if (surveyPlace.place.is_enabled && App.Position != null)
                {
                    // Zero coordinates mean no place location, so the radius check is skipped.
                    if ((surveyPlace?.place != null) && surveyPlace.survey.is_nearby_required && surveyPlace.place.latitude != 0 && surveyPlace.place.longitude != 0 && !surveyPlace.place.IsInRadius(2000d))
                    {
                        return !surveyPlace.is_parent;
                    }
                }
            }
            return false;
        }
    }
}
