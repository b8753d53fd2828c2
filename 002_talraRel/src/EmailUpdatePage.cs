/*
 * Page for changing the account email. When it appears it fetches any pending update and shows a
 * panel to confirm it by text message or cancel it; below that, two entry fields and a button
 * start a new update. Every server call runs through RunDisabled, which shows the busy indicator
 * and disables all inputs until the call finishes. pendingUpdate holds the request that the
 * panel's two buttons act on.
 */
using Survey.Helper;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Lets the user ask for a new account email, and shows a pending request, which can be
    /// confirmed by text message or cancelled.
    /// </summary>
    public class EmailUpdatePage : CustomPage
    {
        CustomEntry txtEmail;
        CustomEntry txtEmail2;
        CustomButton btnUpdate;
        CustomLabel lblPending;
        CustomButton btnConfirmViaText;
        CustomButton btnCancelPending;
        StackLayout pendingLayout;
        /// <summary>
        /// Set only by ShowPending, and null whenever the panel is hidden.
        /// </summary>
        UserEmailUpdateModel pendingUpdate;

        public EmailUpdatePage()
        {
            Title = "Email Update";

            lblPending = new CustomLabel(UI.Styles.LabelMedium);

            btnConfirmViaText = new CustomButton()
            {
                Text = "CONFIRM BY TEXT MESSAGE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };
            btnConfirmViaText.Command = new Command(async () =>
            {
                await RunDisabled(async () =>
                {
                    // Sends the pending request's new address; the button is only visible when
                    // pendingUpdate is set.
                    var response = await App.Api.ConfirmEmailViaSms(pendingUpdate?.new_email);
                    await ShowResponse(response);
                });
            });

            btnCancelPending = new CustomButton()
            {
                Text = "CANCEL PENDING UPDATE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };
            btnCancelPending.Command = new Command(async () =>
            {
                // Asked before RunDisabled, so the page is not marked busy while the dialog is
                // open.
                if (!await DisplayAlert("Cancel Update", $"Cancel the change of your email to {pendingUpdate?.new_email}?", "Yes", "No"))
                {
                    return;
                }

                await RunDisabled(async () =>
                {
                    if (await App.Api.DeletePendingEmailUpdate())
                    {
                        // On success the local user is cleared too, so its pending state matches
                        // the server's.
                        if (App.User != null)
                        {
                            App.User.pending_email_update = null;
                        }
                        ShowPending(null);
                    }
                    else
                    {
                        await DisplayAlert("Error", "There was an issue cancelling your email update, please check your connection and try again.", "Ok");
                    }
                });
            });

            // Hidden until ShowPending finds a valid pending update.
            pendingLayout = new StackLayout() { Padding = 10, IsVisible = false, Children = { lblPending, btnConfirmViaText, btnCancelPending } };

            txtEmail = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "NEW EMAIL", Keyboard = Keyboard.Email };
            txtEmail2 = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "CONFIRM NEW EMAIL", Keyboard = Keyboard.Email };

            btnUpdate = new CustomButton()
            {
                Text = "UPDATE EMAIL",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };
            btnUpdate.Command = new Command(async () =>
            {
                await RunDisabled(() => DoUpdate(txtEmail.Text, txtEmail2.Text));
            });

            var stackContent = new StackLayout() { Padding = 10, Children = { txtEmail, txtEmail2, btnUpdate } };

            Content = new StackLayout() { Spacing = 0, Padding = 0, Children = { new ScrollView() { Padding = 0, VerticalOptions = LayoutOptions.FillAndExpand, Content = new StackLayout() { Spacing = 0, Padding = 0, Children = { pendingLayout, stackContent } } } } };

            Appearing += async (sender, e) =>
            {
                // Runs on every appearance, so returning to the page refreshes the pending panel.
                await RunDisabled(async () => ShowPending(await App.Api.GetPendingEmailUpdate()));
            };
        }

        private void ShowPending(UserEmailUpdateModel update)
        {
            // A response whose new_email fails IsValid is treated as no pending update.
            pendingUpdate = update != null && update.new_email.IsValid() ? update : null;
            pendingLayout.IsVisible = pendingUpdate != null;
            lblPending.Text = pendingUpdate != null
                ? $"A change of your email to {pendingUpdate.new_email} is pending. Please follow the link sent to that address, or confirm the change by text message."
                : string.Empty;
        }

        /// <summary>
        /// Inputs are re-enabled and the busy indicator cleared only after work completes.
        /// </summary>
        private async Task RunDisabled(System.Func<Task> work)
        {
            UI.Busy(this);
            SetEnabled(false);
            await work();
            SetEnabled(true);
            UI.NotBusy(this);
        }

        /// <summary>
        /// Covers every input on the page, including both panel buttons.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            txtEmail.IsEnabled = enabled;
            txtEmail2.IsEnabled = enabled;
            btnUpdate.IsEnabled = enabled;
            btnConfirmViaText.IsEnabled = enabled;
            btnCancelPending.IsEnabled = enabled;
        }

        async Task DoUpdate(string email, string email2)
        {
            // Without a loaded user there is nothing to update, so it returns without a message.
            if (App.User == null) return;

            if (string.IsNullOrEmpty(email))
            {
                await DisplayAlert("Sorry", "The email field is blank", "OK");
                return;
            }

            if (string.IsNullOrEmpty(email2) || email != email2)
            {
                await DisplayAlert("Sorry", "Your new email does not match.", "OK");
                return;
            }

            // Possible mistakes only warn, and the user can still continue.
            var problems = Utilities.StupidCheck(email);
            if (problems.HasItems())
            {
                var keepEmail = await DisplayAlert("Are you sure?", "The New Email you have entered: \"" + email + "\" contains one or more common mistakes:\n\n-" + problems.Stringify("\n-") + "\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel");
                if (!keepEmail)
                {
                    return;
                }
            }

            var new_email = email.Trim().ToLower();
            if (App.User.email?.Trim().ToLower() == new_email)
            {
                await DisplayAlert("Error", "Your account email is already set to this email.", "OK");
                return;
            }

            var response = await App.Api.UpdateEmail(new_email);
            // The server's message is shown whether or not the update succeeded.
            await ShowResponse(response);

            // Only an explicit success updates local state; a null or failed response leaves the
            // fields as typed.
            if (response?.success == true)
            {
                App.User.pending_email_update = new_email;
                txtEmail.Text = string.Empty;
                txtEmail2.Text = string.Empty;
                // Falls back to a model holding just the address sent when the response lacks a
                // valid new_email, so the panel still appears.
                ShowPending(response.new_email.IsValid() ? response : new UserEmailUpdateModel { new_email = new_email });
            }
        }

        private async Task ShowResponse(UserEmailUpdateModel response)
        {
            if (response == null)
            {
                // A null response is reported as a connection problem. Otherwise the title follows
                // success and the text is the server's message.
                await DisplayAlert("Error", "There was an issue attempting to update your email, please check your connection and try again.", "Ok");
                return;
            }

            await DisplayAlert(response.success ? "Success" : "Error", response.message, "Ok");
        }
    }
}
