/*
 * Provides two deadline-extension actions whose availability splits on probation. The normal
 * action needs no user or a user not on probation, and the disabled one needs a user who is on
 * probation. The normal action lets the user pick one of the assignment's offered extension times
 * and sends the request through App.Api. It logs the request and its result, applies an approved
 * extension to the local end times and shows a toast for each outcome. The disabled action only
 * shows a toast explaining that extensions are off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;
using System;
using Plugin.Toasts;
using Newtonsoft.Json;

namespace talraRel
{
    public class ActionExtendDeadlineAssignment : AssignmentAction
	{
        public ActionExtendDeadlineAssignment() {
            action = "Extend Deadline";
        }

		public override bool is_action_preferrable { get { return false; } }

		public override bool IsActionAvailable(AssignmentModel context) {
			// A missing assignment_survey counts as allowing extension requests here. The action
			// also hides once an extension has been requested or while the assignment waits for
			// shipment.
			return context.is_assigned && context.status != AssignmentStatus.approved.ToString() && (context.assignment_survey?.allow_extension_requests ?? true) && context.extension_times.HasItems() && !context.extension_requested && !context.waiting_for_shipment && (App.User == null || !App.User.is_on_probation);
		}

		public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
		{
			var extension_time = new TimeSpan();
            var notificator = DependencyService.Get<IToastNotificator>();
			var should_refresh = false;

			// Each offered TimeSpan becomes a label, and the label picked is mapped back by its
			// position. For example, a pick of the second label gives index 1, which is
			// extension_times[1].
			var timeStrings = context.extension_times?.Select(t => t.ToDHMString())?.ToArray();
			var selection = await page.DisplayActionSheet("Please select the extension time you would like to request.", "Cancel", null, timeStrings);
			// With no offered times, extension_time stays zero and the request below is skipped,
			// returning false. Cancel or any unmatched answer gives index -1 and returns false.
			if (timeStrings != null && timeStrings.Count() > 0)
			{
				var selection_index = Array.IndexOf(timeStrings, selection);
                if(selection_index != -1 ) { 
					extension_time = context.extension_times[selection_index];
				}
				else {
					return false;
				}
			}
			if (extension_time != new TimeSpan())
			{
				List<CustomDimension> extras = CustomDimension.GetModelDimensions(null, null, context);
				extras.Add(new CustomDimension(CustomDimensionType.extension_time, extension_time.ToString()));
				App.GAHelper?.TrackEvent("Assignment Extensions", "Request", extension_time.ToString(), 0, extras.ToArray());
				// The chosen time is tracked before the request, and the server status is tracked
				// and logged after it.
				var extension = await App.Api.RequestExtenstion(extension_time, context, "action_extend_deadline_assignment");
				extras.Add(new CustomDimension(CustomDimensionType.extension_response, extension.status));
				App.GAHelper?.TrackEvent("Assignment Extensions", "Response", extension_time.ToString(), 0, extras.ToArray());
                App.Api.LogAction($"Extension Response - {extension.status}, {extension.declined_message}", extras.ToArray());

				// Only an approval moves the local deadlines and asks the caller to refresh. The
				// revision end time moves only when has_revision_expiration is set.
				if (extension.status == "Approved") {
					context.extension_requested = true;
					context.end_time = context.end_time.Add(extension_time);
                    if (context.has_revision_expiration) {
                        context.revision_end_time = context.revision_end_time.Add(extension_time);
                    }
                    should_refresh = true;
					notificator.Notify(ToastNotificationType.Success, "Extension Approved", "Your extension request has been approved! Please complete the project by the new deadline (failure to do so may affect your chances of being assigned other stores).", TimeSpan.FromSeconds(8));
				}
				else if (extension.status == "Declined") {
					context.extension_requested = true;
					var message = string.IsNullOrEmpty(extension.declined_message) ? "Your extension request has been denied." : extension.declined_message;
					notificator.Notify(ToastNotificationType.Error, "Extension Declined", message, TimeSpan.FromSeconds(6));
				}
				else if (string.IsNullOrEmpty(extension.status)) {
					notificator.Notify(ToastNotificationType.Error, "Extension Request Error", "There was an error sending your extension request. Please try again.", TimeSpan.FromSeconds(6));
				}
				else {
					context.extension_requested = true;
					notificator.Notify(ToastNotificationType.Info, "Extension Requested", "Your extension request has been sent. You will be notified when the request has been approved or declined.", TimeSpan.FromSeconds(6));
				}
			}
			// This is true only for an approved extension.
			return should_refresh;
		}
	}

	public class ActionExtendDeadlineAssignmentDisabled : AssignmentAction
	{
		public ActionExtendDeadlineAssignmentDisabled() {
			action = "Extend Deadline (Disabled)";
		}

		public override bool is_action_preferrable { get { return false; } }

		public override bool IsActionAvailable(AssignmentModel context) {
			// Unlike the normal action, a missing assignment_survey counts as not allowing
			// extensions. A user on probation must be present.
			return context.is_assigned && context.status != AssignmentStatus.approved.ToString() && (context.assignment_survey?.allow_extension_requests ?? false) && context.extension_times.HasItems() && !context.extension_requested && !context.waiting_for_shipment && App.User != null && App.User.is_on_probation;
		}

		public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
		{
            var notificator = DependencyService.Get<IToastNotificator>();
            await notificator.Notify(ToastNotificationType.Error, "Extend Deadline Disabled", "Your account is currently on probation, so deadline extensions have been disabled. Please reach out directly from the Messages page if you need to extend one of your assignments.", TimeSpan.FromSeconds(8));
			return false;
		}
	}

}
