/*
 * Opens the full-message page for surveys flagged as messages, then runs the shared SurveyAction
 * step, which clears the survey's new marker and reports whether it changed.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewMessage : SurveyAction
	{
		public ActionViewMessage()
		{
			action = "View Full Message";
		}

		public override bool IsActionAvailable(SurveyModel survey)
		{
			return survey.is_msg;
		}

		public override async Task<bool> OnActionSelected(SurveyModel survey, ContentPage page)
		{
			await page.Navigation.PushAsync(new MessagePage(survey), App.ShouldAnimate);
			return await base.OnActionSelected(survey, page);
		}
	}
}
