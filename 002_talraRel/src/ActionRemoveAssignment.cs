/*
 * Removes an assigned job that is not yet approved, once the user is connected and confirms. The
 * server unreserve result is passed to PlaceClickUtilities.ProcessAssignmentUnreserve, whose
 * return value tells the caller whether to refresh.
 */
using System.Threading.Tasks;
using Survey.Helper;
using PCLStorage;
using System;
using Plugin.Toasts;
using Xamarin.Forms;

namespace talraRel
{
    public class ActionRemoveAssignment : AssignmentAction
	{
        public ActionRemoveAssignment() {
            action = "Remove Job";
        }

		public override bool is_action_preferrable { get { return false; } }

		public override bool IsActionAvailable(AssignmentModel context) {
			return context.is_assigned && context.status != AssignmentStatus.approved.ToString();
		}

		public override async Task<bool> OnActionSelected(AssignmentModel context, ContentPage page)
		{
            var notificator = DependencyService.Get<IToastNotificator>();
			var should_refresh = false;
			if (await UI.ConnectedMsg(page)) {
				// The rating warning and the word "job" are used unless action equals "Remove
				// Request".
				if (await Compare.DisplayAlert(page, action, (action == "Remove Request" ? "" : "Removing assignments may effect your user rating. ") + "Are you sure you want to remove this " + (action == "Remove Request" ? "requested job?" : "job?"), "Yes", "No", true, override_text: $"Assignment delete requested, assignment id: {context._id}")) {
					page.Busy();
                    var unreserve_code = await App.Api.UnReserve(context, "action_remove_assignment");
                    // The page stays busy across both the server call and the follow-up
                    // processing.
                    should_refresh = await PlaceClickUtilities.ProcessAssignmentUnreserve(page, context, null, null, unreserve_code, true);
                    page.NotBusy();
				}
			}
			return should_refresh;
		}
	}
}
