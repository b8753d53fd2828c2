/*
 * Shown only for the survey titled exactly "Recommended Jobs". It opens the recommended list once
 * surveys are loaded and always returns false, without the base new-marker handling.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewRecommended : SurveyAction
	{
		public ActionViewRecommended()
		{
			action = "View Recommended";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return survey.title == "Recommended Jobs";
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			if (App.Surveys != null)
			{
				await page.Navigation.PushAsync(new RecommendedSurveysPage(), App.ShouldAnimate);
			}

			return false;
		}
	}
}
