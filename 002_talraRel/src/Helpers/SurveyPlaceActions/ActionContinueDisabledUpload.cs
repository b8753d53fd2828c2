/*
 * Disabled counterpart of ActionContinue for responses whose upload has started. It uses the same
 * availability test but requires is_uploading to be true, so only one of the two can apply to a
 * given place, and it repeats ActionContinue's due/expired info display. Its label shows "Unable
 * to Continue" with "(Upload started)" as the subtitle.
 */
using Xamarin.Forms;

using Survey.Helper;

namespace talraRel.Helpers.SurveyPlaceActions
{
	public class ActionContinueDisabledUpload : DisabledAction
	{
		public ActionContinueDisabledUpload()
		{
			action = "Unable to Continue (Upload started)";
			action_title = "Unable to Continue";
			action_subtitle = "(Upload started)";
		}

		public override Color InfoTextColor(ISurveyPlace surveyPlace)
		{
			// As in ActionContinue, red info text marks an expired place only when no assignment
			// slot takes over the info area.
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.place.is_expired && surveyPlace.assignment_slot == null)
			{
				return UI.Red;
			}

			return base.InfoTextColor(surveyPlace);
		}

		public override string InfoText(ISurveyPlace surveyPlace)
		{
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				return surveyPlace.place.expiration_string;
			}

			return base.InfoText(surveyPlace);
		}

		public override Color InfoAccentTextColor(ISurveyPlace surveyPlace)
		{
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				return UI.Red;
			}

			return base.InfoAccentTextColor(surveyPlace);
		}

		public override string InfoAccentText(ISurveyPlace surveyPlace)
		{
			if (surveyPlace?.place != null && surveyPlace.place.has_expiration && surveyPlace.assignment_slot == null)
			{
				if (!surveyPlace.place.is_expired)
				{
					return "Due by...";
				}

				return "Expired on...";
			}

			return base.InfoAccentText(surveyPlace);
		}

		public override bool IsActionAvailable(ISurveyPlace surveyPlace) => 
			(surveyPlace.assignment.is_assigned || !surveyPlace.survey.is_claim_required) && 
			surveyPlace.response != null && surveyPlace.response.is_uploading && !surveyPlace.is_parent;
	}
}
