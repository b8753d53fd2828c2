/*
 * Supplies the confirmation-page base with titles, messages, buttons and enabling rules for
 * assignments whose confirmation was requested. GetAssignments either hands a batch id to the base
 * or, without one, reads confirmation_requested_assignments from App.Surveys. Each banner button
 * asks first and then calls ConfirmAssignments. That method sends the ids of the still-unconfirmed
 * assignments with true to confirm them or false to ask for contact, and it disables the UI while
 * the request runs. On a confirming success it marks the models confirmed, refreshes the list and
 * saves the surveys; either way the outcome is shown as a toast.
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
    /// <summary>
    /// Lists assignments whose confirmation was requested, from one batch or, opened from the
    /// menu, all of them; the worker confirms them one by one or all at once, or asks to be
    /// contacted.
    /// </summary>
    public class AssignmentConfirmationPage : ConfirmationPage<SimpleAssignmentContext>
    {
        /// <summary>
        /// A null batch id makes GetAssignments list every downloaded assignment awaiting
        /// confirmation instead of one batch.
        /// </summary>
        public AssignmentConfirmationPage() : this(null)
        {
        }

        public AssignmentConfirmationPage(string batch_id) : base(batch_id)
        {
        }

        #region Properties
        protected override string pageTitle => "Confirm Assignments";
        protected override string headerTitle => "Confirmation Requested";
        protected override FormattedString headerMessage
        {
            get
            {
                StringBuilder messageBuilder = new StringBuilder();

                messageBuilder.AppendLine("Please confirm that you are still able to complete the following assignments. \n");
                messageBuilder.AppendLine("You may tap the \"Confirm All\" button at the bottom of the page to confirm all of these assignments - or you may tap a specific assignment to confirm it alone. \n");
                messageBuilder.AppendLine("If you have questions about these assignments, tap the \"Contact Me\" button and a project manager will get in touch with you.");

                return messageBuilder.ToString();
            }
        }
        /// <summary>
        /// Example: three contexts give "ASSIGNMENTS (3)"; with no items the title is just
        /// "ASSIGNMENTS".
        /// </summary>
        protected override string dividerTitle => $"ASSIGNMENTS{(assignmentContexts.HasItems() ? $" ({assignmentContexts.Count})" : String.Empty)}";
        /// <summary>
        /// Both buttons share one rule: at least one listed assignment is still unconfirmed. Once
        /// all are confirmed, neither contacting nor confirming is offered.
        /// </summary>
        protected override bool isAlternateEnabled => assignmentContexts.AsNotNull().Any(x => x?.assignment != null && !x.assignment.confirmed);
        protected override bool isConfirmEnabled => assignmentContexts.AsNotNull().Any(x => x?.assignment != null && !x.assignment.confirmed);
        protected override bool isConfirmVisible => true;
        /// <summary>
        /// A new button is built on each read and starts disabled; isAlternateEnabled holds the
        /// rule for when it may be on.
        /// </summary>
        protected override CustomButton alternateButton => new CustomButton()
        {
            Text = "CONTACT ME",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsEnabled = false,
            IsBanner = true,
            Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
            Command = new Command(async () =>
            {
                if (await DisplayAlert("Contact Me", "Would you like a project manager to contact you about these assignments?", "Contact Me", "Cancel"))
                {
                    // Contact Me sends the same request with confirmed false, so the local
                    // assignments stay unconfirmed.
                    await ConfirmAssignments(false);
                }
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
                if (await DisplayAlert("Confirm Assignments?", "By confirming all of these assignments you are informing a project manager that you will complete ALL assignments by their due date.", "Confirm All", "Cancel"))
                {
                    await ConfirmAssignments(true);
                }
            })
        };
        #endregion

        #region Overrides
        /// <summary>
        /// Without a batch id, the assignments awaiting confirmation in the downloaded projects are
        /// listed.
        /// </summary>
        protected override async Task<List<AssignmentModel>> GetAssignments(string batchId)
        {
            if (string.IsNullOrEmpty(batchId))
            {
                // With no projects loaded, the list falls back to empty, so the page shows no rows
                // instead of failing.
                return App.Surveys?.confirmation_requested_assignments ?? new List<AssignmentModel>();
            }

            return await base.GetAssignments(batchId);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Sends every unconfirmed assignment on the page; confirmed marks them confirmed, and
        /// false asks to be contacted instead. The server's message is shown on success.
        /// </summary>
        async Task ConfirmAssignments(bool confirmed)
        {
            // Already-confirmed rows are left out, so a repeated tap resends only the open ones.
            // With none left the method returns before disabling the UI.
            var assignments = assignmentContexts.AsNotNull().Where(x => x?.assignment != null && !x.assignment.confirmed).Select(x => x.assignment).ToList();
            if (!assignments.HasItems())
                return;

            DisableUi();

            // Only ids are sent; the reply is a string that doubles as the success toast text.
            var result = await App.Api.ConfirmAssignments(assignments.Select(x => x._id).ToList(), confirmed);

            var notificator = DependencyService.Get<IToastNotificator>();

            if (Utilities.IsValid(result))
            {
                if (confirmed)
                {
                    // The local models are changed first. SetAssignmentContexts then re-applies
                    // the same list so the page refreshes from them, and Save persists the
                    // confirmed flags.
                    assignments.ForEach(x => x.confirmed = true);
                    SetAssignmentContexts(assignmentContexts);
                    if (App.Surveys != null)
                    {
                        await App.Surveys.Save(true, false, null, "confirm_assignments");
                    }
                }

                notificator?.Notify(ToastNotificationType.Success, "Assignment Confirmation", result, TimeSpan.FromSeconds(8));
            }
            else
            {
                // On failure nothing local is changed, so every row stays unconfirmed and can be
                // sent again.
                notificator?.Notify(ToastNotificationType.Error, "Assignment Confirmation", "There was an error trying to complete this request. Please try again.", TimeSpan.FromSeconds(8));
            }

            // Runs after both branches, so the buttons come back once the toast is shown.
            EnableUi();
        }
        #endregion
    }
}
