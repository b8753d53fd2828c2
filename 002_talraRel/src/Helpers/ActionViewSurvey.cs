/*
 * Opens the no-places survey page for surveys that have no places, are not messages and are not
 * already in App.Responses. Its places test is the reverse of the one in the store-viewing
 * actions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewSurvey : SurveyAction
	{
		public ActionViewSurvey()
		{
			action = "View Survey";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return !survey.places.HasItems() && survey.place == null && !survey.is_msg && (App.Responses == null ||  !App.Responses.Contains(survey));
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			await page.Navigation.PushAsync(new SurveyPage_NoPlaces(survey), App.ShouldAnimate);
			return await base.OnActionSelected(survey, page);
		}
	}
}
