/*
 * Opens the survey page for a survey's stores, passing true as the second SurveyPage argument. It
 * is offered for surveys with places that are neither messages nor the recommended-jobs entry.
 */
using System;
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewStores : SurveyAction
	{
		public ActionViewStores()
		{
			action = "View Stores";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return (survey.places.HasItems() || survey.place != null) && !survey.is_msg && survey.title != "Recommended Jobs";
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			// The analytics label is the calling page's type name, or "action_view_stores" when
			// there is no page.
			string fromWhere = !string.IsNullOrEmpty(page?.GetType().Name) ? page?.GetType().Name : "action_view_stores";
			App.GAHelper?.TrackEvent("Survey", "View", fromWhere, 0, survey.ga_dimensions);

			await page.Navigation.PushAsync(new SurveyPage(survey, true, false), App.ShouldAnimate);
			return await base.OnActionSelected(survey, page);
		}
	}
}
