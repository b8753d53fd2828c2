using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    /// <summary>
    /// Shown whenever the assignment already has a response, regardless of response state on this
    /// entry.
    /// </summary>
    public class ActionStartDisabledPreviousResponse : ActionStartDisabled
    {
        public ActionStartDisabledPreviousResponse()
        {
            action = "Unable to Start (Previous response)";
        }

        /// <summary>
        /// Hides the end date, because someone else may still take another assignment for this
        /// visit.
        /// </summary>
        public override string InfoText(ISurveyPlace surveyPlace)
        {
            // We don't want to show the end date of the assignment because someone else might be allowed to take another assignment
            return "";
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            // We don't want to show the end date of the assignment because someone else might be allowed to take another assignment
            return "";
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            return (surveyPlace.assignment != null && surveyPlace.assignment.has_response && !surveyPlace.is_parent);
        }
    }
}
