/*
 * Disabled start for assignments that cannot begin yet, with an "Upcoming: " alert prefix. Its
 * info text prefers the shipping start time, else the place start time, shown with a green "Starts
 * on..." accent.
 */
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public class ActionStartDisabledUpcoming : ActionStartDisabled
    {
        public override string alert_prefix
        {
            get
            {
                return "Upcoming: ";
            }
        }

        public ActionStartDisabledUpcoming()
        {
            action = "Unable to Start (This assignment is upcoming)";
            action_subtitle = "(Upcoming Assignment)";
        }

        public override string InfoText(ISurveyPlace surveyPlace)
        {
            // The shipping time wins over the place start time; a shipping_bound_start_time still
            // at its default value counts as not set.
            if (surveyPlace?.place != null && surveyPlace.place.is_awaiting_shipment && surveyPlace.assignment.shipping_bound_start_time != default)
            {
                return surveyPlace.place.shipping_start_time_string;
            }
            else if (surveyPlace?.place != null && surveyPlace.place.has_start_time)
            {
                return surveyPlace.place.start_time_string;
            }

            return base.InfoText(surveyPlace);
        }

        public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
        {
            // Colour and accent text check only has_start_time, so an entry showing the shipping
            // time without a place start time gets the base accent.
            if (surveyPlace?.place != null && surveyPlace.place.has_start_time)
            {
                return UI.Green;
            }

            return base.InfoAccentTextColor(surveyPlace);
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_start_time)
            {
                return "Starts on...";
            }

            return base.InfoAccentText(surveyPlace);
        }

        public override bool IsActionAvailable(ISurveyPlace surveyPlace)
        {
            // If the survey is not assigned, or not requiring assignment, or it's an invite survey and the user hasn't accepted
            if ((surveyPlace.response == null) && (surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required))
            {
                // Matches when the place is not yet enabled and either it is not awaiting shipment
                // or the assignment has no valid start. Example: disabled, awaiting shipment and
                // is_valid_start false gives true.
                if (!surveyPlace.place.is_enabled && ((!surveyPlace.place.is_awaiting_shipment || (surveyPlace.place.is_awaiting_shipment && !surveyPlace.assignment.is_valid_start))))
                {
                    return !surveyPlace.is_parent;
                }
            }
            return false;
        }
    }
}
