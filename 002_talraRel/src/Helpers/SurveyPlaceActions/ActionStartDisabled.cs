/*
 * Shared base for disabled start actions. Whenever the place has an expiration, it shows the
 * expiration string with a "Due by..." or "Expired on..." accent; otherwise each method falls back
 * to DisabledAction. Unlike ActionStart, none of these checks look at assignment_slot.
 */
using Xamarin.Forms;

namespace talraRel.Helpers.SurveyPlaceActions
{
    public abstract class ActionStartDisabled : DisabledAction
    {
        public override Color InfoTextColor(ISurveyPlace surveyPlace)
        {
            // The main text turns red only once the place has expired, while the accent text is
            // red for any expiration, due or past.
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired)
            {
                return UI.Red;
            }

            return base.InfoTextColor(surveyPlace);
        }

        public override string InfoText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration)
            {
                return surveyPlace.place.expiration_string;
            }

            return base.InfoText(surveyPlace);
        }

        public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration)
            {
                return UI.Red;
            }

            return base.InfoAccentTextColor(surveyPlace);
        }

        public override string InfoAccentText(ISurveyPlace surveyPlace)
        {
            if (surveyPlace?.place != null && surveyPlace.place.has_expiration)
            {
                if (!surveyPlace.place.is_expired)
                    return "Due by...";

                return "Expired on...";
            }

            return base.InfoAccentText(surveyPlace);
        }
    }
}
