/*
 * Shown only for the survey titled exactly "Requested Jobs". It opens the requested places list
 * once surveys are loaded and always returns false, without the base new-marker handling.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewRequested : SurveyAction
	{
		public ActionViewRequested()
		{
			action = "View Requested";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return survey.title == "Requested Jobs";
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			if (App.Surveys != null)
			{
				await page.Navigation.PushAsync(new RequestedSurveyPlacesPage(), App.ShouldAnimate);
			}

			return false;
		}
	}
}
