/*
 * Implements the "Request" assignment action. It is offered only for available, non-bulk
 * assignments whose project requires both claim and request. When selected, it may first offer to
 * send the user to a matching request cluster. It then asks for a completion deadline, sends the
 * request through App.Api, hands the result to PlaceClickUtilities, and saves App.Surveys.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

using Xamarin.Forms;
using Survey.Helper;
using Plugin.Toasts;

namespace talraRel
{
	public class ActionRequestAssignment : AssignmentAction
	{
		public ActionRequestAssignment()
		{
			this.action = "Request";
		}

		public override bool IsActionAvailable(AssignmentModel assignment)
		{
			if (assignment.is_available == true &&
				assignment.is_bulk_offer == false &&
				assignment.project.is_claim_required == true && assignment.project.is_request_required == true)
				return true;

			return false;
		}

		public override async Task<bool> OnActionSelected(AssignmentModel assignment, ContentPage page)
		{
			//Are there any cluster request assignments?
			if (App.Surveys != null && App.Surveys.request_clusters.HasItems() && page != null && page.GetType() != typeof(RequestClusterPage) && App.Surveys.request_clusters.Any(x => x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == assignment.survey_id && y.place_id == assignment.place_id && y.assignment_slot_id == assignment.assignment_slot_id)))
			{
				// The same predicate passed the Any check above, so First finds a match here.
				var clusterAssignment = App.Surveys.request_clusters.First(x => x.survey_places.HasItems() && x.survey_places.Any(y => y.survey_id == assignment.survey_id && y.place_id == assignment.place_id && y.assignment_slot_id == assignment.assignment_slot_id));

				//Yes, give the option to view it
				var giveOption = await page.DisplayAlert("Special Request Offer", "This assignment is a part of a specially created request offer that is available to you. Would you like to view that offer?", "Yes, take me there", "No, continue requesting");

				if (giveOption)
				{
					//Take to the cluster page
					await page.Navigation.PushAsync(new RequestClusterPage(clusterAssignment._id, false), App.ShouldAnimate);
					// False tells the caller no request was sent, because the user went to the
					// cluster page instead.
					return false;
				}
				else
				{
					//User doesn't want to see the cluster
					clusterAssignment = null;
				}
			}

			//Get the toast
			var notify = DependencyService.Get<IToastNotificator>();

			//Ask for a deadline
			var message = "When will you be able to complete this assignment? (Keep in mind that earlier availability may increase the chance that the request is approved)";
			if (App.IsAndroid)
				message = "When will you be able to complete this assignment?";
			// This is null when the project or its deadlines are missing. Labels keep the order of
			// request_deadlines, so a chosen label's index maps back to its TimeSpan.
			var optionsArray = assignment.project?.request_deadlines?.Select(t => "Within " + t.ToDHMString()).ToArray();

			// If no deadline options are shown, the default zero TimeSpan is sent.
			TimeSpan deadline = default;
			//Do they want to cancel, or doesn't have options (/old API)
			if (page != null && optionsArray != null && optionsArray.Count() > 0)
			{
				var result = await page.DisplayActionSheet(message, "Cancel", null, optionsArray);

				// Cancel or dismissal gives a result that is not in the array, so the index is -1
				// and the action aborts. Picking the second label gives index 1, which selects
				// request_deadlines[1].
				var deadlineIndex = Array.IndexOf(optionsArray, result);
				if (deadlineIndex != -1)
					deadline = assignment.project.request_deadlines[deadlineIndex];
				else
					return false;
			}

			page?.Busy();
			// The page's type name identifies where the request came from, with "action_request"
			// used when there is no page.
			var result2 = await App.Api.Request(assignment.survey_id, assignment.place_id, deadline, page?.GetType().Name ?? "action_request");
			await PlaceClickUtilities.ProcessAssignmentStatus(result2, assignment, page);
			page?.NotBusy();

			//Bust cache
			await App.Surveys.Save(runAsync: true, task_identifier: "action_request");

			// Returns true once the request call finishes, whatever status came back.
			return true;
		}
	}
}
