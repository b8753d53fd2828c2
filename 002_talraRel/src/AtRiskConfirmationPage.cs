/*
 * Asks the user to confirm or give up assignments whose deadlines are near, for one batch whose id
 * is handed to the ConfirmationPage base. The class supplies the texts, the enabled rules for the
 * two banner buttons and the buttons themselves. It also narrows the contexts it receives to those
 * whose assignment is assigned or requested. "Confirm All" sends every assignment not yet
 * confirmed to App.Api.ConfirmAssignments, and "Remove All" bulk-unreserves every assigned one.
 * Both actions first ask through an alert, lock the UI during the call and run
 * SetAssignmentContexts again afterwards to refresh the list.
 */
using Plugin.Toasts;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public class AtRiskConfirmationPage : ConfirmationPage<AtRiskAssignmentContext>
    {
        public AtRiskConfirmationPage(string batch_id) : base(batch_id)
        {
        }

        #region Properties
        protected override string pageTitle => "Upcoming Deadlines";
        protected override string headerTitle => "Confirmation Requested";
        /// <summary>
        /// The first two lines each carry an extra newline on top of AppendLine's own, which leaves
        /// a blank line between the paragraphs.
        /// </summary>
        protected override FormattedString headerMessage
        {
            get
            {
                StringBuilder messageBuilder = new StringBuilder();

                messageBuilder.AppendLine("The following assignments are approaching their deadline. \n");
                messageBuilder.AppendLine("You may tap the \"Confirm All\" button at the bottom of the page to confirm that you're on schedule to complete all of these assignments - or you may tap a specific assignment to individually confirm. \n");
                messageBuilder.AppendLine("If you can no longer do these assignments, either tap the \"Remove All\" button to be removed from all assignments or tap an assingment and choose \"Remove Reservation\".");

                return messageBuilder.ToString();
            }
        }
        /// <summary>
        /// With three contexts this reads "ASSIGNMENTS (3)"; with none, the count is left off and
        /// it reads just "ASSIGNMENTS".
        /// </summary>
        protected override string dividerTitle => $"ASSIGNMENTS{(assignmentContexts.HasItems() ? $" ({assignmentContexts.Count})" : String.Empty)}";
        /// <summary>
        /// Remove All is enabled only when something is actually assigned, because
        /// RemoveAssignments skips contexts that are merely requested.
        /// </summary>
        protected override bool isAlternateEnabled => assignmentContexts.AsNotNull().Any(x => x?.assignment != null && x.assignment.is_assigned);
        /// <summary>
        /// Confirm All stays enabled while at least one assignment still lacks at_risk_confirmed;
        /// once every one is confirmed there is nothing left to send.
        /// </summary>
        protected override bool isConfirmEnabled => assignmentContexts.AsNotNull().Any(x => x?.assignment != null && !x.assignment.at_risk_confirmed);
        protected override bool isConfirmVisible => true;
        /// <summary>
        /// Because this is expression-bodied, every read builds a new button with its own command.
        /// </summary>
        protected override CustomButton alternateButton => new CustomButton()
        {
            Text = "REMOVE ALL",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsEnabled = false,
            IsBanner = true,
            Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
            Command = new Command(async () =>
            {
                var title = "Remove Reservations";
                var message = "Would you like to be removed from ALL of these assignments? (Please note that removing assignments may negatively affect your user rating)";

                var confirmed = await Compare.DisplayAlert(this, title, message, "Remove Me", "Cancel");

                // All contexts are passed here, and RemoveAssignments narrows them to the assigned
                // ones itself.
                if(confirmed)
                    await RemoveAssignments(assignmentContexts);

                return;
            })
        };
        protected override string confirmText => "CONFIRM ALL";
        protected override CustomButton confirmButton => new CustomButton()
        {
            Text = "CONFIRM ALL",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsEnabled = false,
            IsBanner = true,
            Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
            Command = new Command(async () =>
            {
                var title = "Confirm Assignments?";
                var message = "By confirming all of these assignments you are informing a project manager that you will complete ALL assignments by their due date.\n\nFailure to do so may result in a penalty to your user score, lowering your chances at future opportunities.";

                var confirmed = await Compare.DisplayAlert(this, title, message, "Confirm All", "Cancel");

                if (confirmed)
                {
                    // Assignments that are already confirmed are left out so they are not sent
                    // again.
                    var confirmAssignments = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && !x.assignment.at_risk_confirmed).ToList();
                    await ConfirmAssignments(confirmAssignments);
                }

                return;
            })
        };
        #endregion

        #region Overrides
        protected override void SetAssignmentContexts(List<AtRiskAssignmentContext> assignmentContexts)
        {
            // Contexts with no assignment, or whose assignment is neither assigned nor requested,
            // are dropped before the base stores them. Calling this again after an action
            // therefore removes anything the action left in neither state.
            assignmentContexts = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && (x.assignment.is_assigned || x.assignment.is_requested)).ToList();

            base.SetAssignmentContexts(assignmentContexts);
        }
        #endregion

        #region Helpers
        async Task ConfirmAssignments(List<AtRiskAssignmentContext> assignmentContexts)
        {
            // The empty check runs before DisableUi, so an early return leaves the UI enabled and
            // needs no matching EnableUi.
            if (!assignmentContexts.HasItems())
                return;

            DisableUi();

            var assignments = assignmentContexts.Where(x => x?.assignment != null).ToList();

            var assignment_ids = assignments.Select(x => x.assignment._id).ToList();

            if (assignment_ids.HasItems())
            {
                // The returned value serves both as the success test and as the text of the
                // success toast.
                var confirmAssignments = await App.Api.ConfirmAssignments(assignment_ids, true);

                var notificator = DependencyService.Get<IToastNotificator>();

                if (Utilities.IsValid(confirmAssignments))
                {
                    // This loop walks the page's own field rather than the parameter, which
                    // shadows it, and marks every shown assignment as confirmed.
                    foreach (var a in this.assignmentContexts)
                    {
                        if (a?.assignment != null)
                        {
                            a.assignment.at_risk_confirmed = true;
                        }
                    }

                    // Passing the field back through the override rebuilds the list from the
                    // updated flags.
                    SetAssignmentContexts(this.assignmentContexts);

                    notificator.Notify(ToastNotificationType.Success, "Assignment Confirmation", confirmAssignments, TimeSpan.FromSeconds(8));
                }
                else
                {
                    notificator.Notify(ToastNotificationType.Error, "Assignment Confirmation", $"There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds(8));
                }
            }

            EnableUi();
        }

        async Task RemoveAssignments(List<AtRiskAssignmentContext> assignmentContexts)
        {
            if (!assignmentContexts.HasItems())
                return;

            DisableUi();

            // Get Selected Assignments
            List<AssignmentModel> assignments = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && x.assignment.is_assigned).Select(x => x.assignment).ToList();

            List<string> assignment_ids = assignments.Select(x => x._id).ToList();

            // Move forward if has any Assignments
            if (assignment_ids.HasItems())
            {
                var notificator = DependencyService.Get<IToastNotificator>();

                // The page's type name, "AtRiskConfirmationPage", is sent along with the ids.
                var unreserve_result = await App.Api.BulkUnreserve(assignment_ids, GetType().Name);

                // Each result is a bool, and any true counts as success. For example, results of
                // true, false, true give a toast saying 2 reservations were removed.
                var results = await PlaceClickUtilities.ProcessBulkAssignmentUnreserve(assignments, unreserve_result);

                if (results.Any(x => x))
                {
                    int successCount = results.Count(x => x);

                    notificator.Notify(ToastNotificationType.Success, "Success", $"You have successfully removed {successCount} of your reservations.", TimeSpan.FromSeconds(6));

                    // The list is refreshed only on success; when every removal fails, it is left
                    // as it was.
                    SetAssignmentContexts(this.assignmentContexts);
                }
                else
                    notificator.Notify(ToastNotificationType.Error, "Oops", "There was a problem removing your reservations, please try again.", TimeSpan.FromSeconds(6));
            }

            // This is reached on every path that called DisableUi, including the one where no id
            // survived the filter.
            EnableUi();
        }
        #endregion
    }
}
