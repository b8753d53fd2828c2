/*
 * Opens the survey page listing a survey's stores, for surveys with places that are neither
 * messages nor the recommended-jobs entry, after logging a "Survey"/"View" analytics event.
 */
using System;
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewPlaces : SurveyAction
	{
		public ActionViewPlaces()
		{
			action = "Stores & Info";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return (survey.places.HasItems() || survey.place != null) && !survey.is_msg && survey.title != "Recommended Jobs";
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			string fromWhere = !string.IsNullOrEmpty(page?.GetType().Name) ? page?.GetType().Name : "action_view_stores";
			App.GAHelper?.TrackEvent("Survey", "View", fromWhere, 0, survey.ga_dimensions);

			// Differs from ActionViewStores only in passing false as the second SurveyPage
			// argument.
			await page.Navigation.PushAsync(new SurveyPage(survey, false, false), App.ShouldAnimate);
			return await base.OnActionSelected(survey, page);
		}
	}
}
