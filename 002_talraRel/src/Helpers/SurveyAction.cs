/*
 * Shared selection step for survey actions: it clears a new survey's marker by resetting
 * new_timestamp, saves the survey list only when that survey is in it, and returns whether
 * anything changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public abstract class SurveyAction : ContextAction<SurveyModel>
	{
		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			bool surveyChanged = false;

			if (survey.is_new)
			{
				survey.new_timestamp = default(DateTime);
				surveyChanged = true;
			}

			if (surveyChanged && App.Surveys != null && App.Surveys.surveys.HasItems() && App.Surveys.surveys.Contains(survey))
			{
				await App.Surveys.Save();
			}

			return surveyChanged;
		}
	}
}
