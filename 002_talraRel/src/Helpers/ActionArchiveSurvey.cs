/*
 * Offers an "Archive" action for a survey and, after a Yes/No confirmation, asks
 * API.RequestDeleteSurvey to remove it. The action is shown only when the survey has no matching
 * active responses, the platform is not Android and the title is not "Recommended Jobs".
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionArchiveSurvey : SurveyAction
	{
		public ActionArchiveSurvey()
		{
			action = "Archive";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			int responses = 0;

			// Responses are counted only when the response store is loaded and has active items;
			// otherwise the count stays 0 and archiving is offered.
			if (App.Responses?.responses != null && App.Responses.active_responses.HasItems())
			{
				responses = App.Responses.active_responses.Where(response => response._id == survey._id).ToList().Count;
			}

			return responses == 0 && !App.IsAndroid && survey.title != "Recommended Jobs";
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			var result = await Compare.DisplayAlert(page, "Warning", $"Are you sure you want to archive \"{survey.title}\"?", "Yes", "No");

			if (result)
			{
				await API.RequestDeleteSurvey(survey);
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
