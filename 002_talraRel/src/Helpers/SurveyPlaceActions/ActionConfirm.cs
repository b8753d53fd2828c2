/*
 * Answers an assignment that is awaiting confirmation. The user chooses Confirm or "Contact Me
 * About Assignment", and that choice is sent as a bool to App.Api.ConfirmAssignments for the
 * single assignment id.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using Plugin.Toasts;

namespace talraRel.Helpers.SurveyPlaceActions
{
	public class ActionConfirm : SurveyPlaceAction
	{
		public ActionConfirm()
		{
			action = "Confirmation Options";
		}

		public override bool IsActionAvailable(ISurveyPlace surveyPlace) => surveyPlace.assignment.is_awaiting_confirmation && !surveyPlace.is_parent;

		public override async Task<bool> OnActionSelected(ISurveyPlace surveyPlace, ContentPage page)
		{
			var notificator = DependencyService.Get<IToastNotificator>();

			bool should_refresh = false;

			var result = await page.DisplayAlert("Assignment Confirmation", "This assignment is awaiting confirmation, would you like to confirm the assignment now?", "Confirm", "Contact Me About Assignment");

			page?.Busy();

			string result2 = await App.Api.ConfirmAssignments(new System.Collections.Generic.List<string> { surveyPlace.assignment._id }, result);

			page?.NotBusy();

			// A non-null reply is shown as an 8-second info toast and makes the method return true
			// so the caller can refresh; a null reply gives an error toast and false.
			if (result2 != null)
			{
				notificator.Notify(ToastNotificationType.Info, "Assignment Confirmation", result2, TimeSpan.FromSeconds(8));
				should_refresh = true;
			}
			else
			{
				notificator.Notify(ToastNotificationType.Error, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds(8));
			}


			return should_refresh;
		}
	}
}
