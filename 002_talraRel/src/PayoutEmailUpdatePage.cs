/*
 * Lets the user change the PayPal email for one payout and, optionally, make it their default. The
 * update button's command shows the busy state, disables both fields, awaits DoUpdate with the two
 * field values, and then restores the UI. DoUpdate validates the input, asks for confirmations,
 * and calls App.Api.UpdatePayoutEmail. On success it pops this page and invokes UpdateEmail so the
 * opening page can refresh its display.
 */
using Survey.Helper;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
	public class PayoutEmailUpdatePage : CustomPage
	{
		CustomEntry txtEmail;
		CustomEntry txtEmail2;
		CustomButton btnUpdate;
		PayoutHistoryEntryModel entry;
		/// <summary>
		/// This callback is set by the page that opens this one, and it receives the email as typed
		/// after a successful update.
		/// </summary>
		public Action<string> UpdateEmail;

		public PayoutEmailUpdatePage(PayoutHistoryEntryModel entry)
		{
			this.entry = entry;
			Title = "Payout Email Update";

			txtEmail = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "NEW EMAIL", Keyboard = Keyboard.Email };
			txtEmail2 = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "CONFIRM NEW EMAIL", Keyboard = Keyboard.Email };

			btnUpdate = new CustomButton()
			{
				Text = "UPDATE EMAIL FOR THIS PAYOUT",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsEnabled = false,
				IsBanner = true
			};
			btnUpdate.Command = new Command(async () =>
			{
				// The button and fields are disabled, and the page is marked busy, before
				// awaiting, so a second tap cannot start another update.
				btnUpdate.IsEnabled = false;
				UI.Busy(this);
				DisableUI();

				await DoUpdate(txtEmail.Text, txtEmail2.Text);

				UI.NotBusy(this);
				if (btnUpdate != null)
				{
					btnUpdate.IsEnabled = true;
				}
				UpdateUI();
				EnableUI();
			});

			var stackContent = new StackLayout() { Padding = 10, Children = { txtEmail, txtEmail2, btnUpdate } };

			Content = new StackLayout() { Spacing = 0, Padding = 0, Children = { new ScrollView() { Padding = 0, VerticalOptions = LayoutOptions.FillAndExpand, Content = new StackLayout() { Spacing = 0, Padding = 0, Children = { stackContent } } } } };
		}

		private void DisableUI()
		{
			txtEmail.IsEnabled = false;
			txtEmail2.IsEnabled = false;
		}

		private void EnableUI()
		{
			txtEmail.IsEnabled = true;
			txtEmail2.IsEnabled = true;
		}

		private void UpdateUI()
		{
		}

		async Task DoUpdate(string email, string email2)
		{
			// With no signed-in user or no entry, the method returns without showing any message.
			if (App.User == null || entry == null) return;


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

			// Problems found by Utilities.StupidCheck only trigger a warning. The user can choose
			// to continue with the address anyway.
			var problems = Utilities.StupidCheck(email);
			if (problems.HasItems())
			{
				var keepEmail = await DisplayAlert("Are you sure?", "The New Email you have entered: \"" + email + "\" contains one or more common mistakes:\n\n-" + problems.Stringify("\n-") + "\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel");
				if (!keepEmail)
				{
					return;
				}
			}

			var updateProfile = false;

			if (entry.paypal_email == email.Trim().ToLower())
			{
				await DisplayAlert("Error", "Your payout email is already set to this email.", "OK");
				return;
			}

			// The user is asked about the default PayPal email only when the new address differs
			// from the profile's current one.
			if (email.Trim().ToLower() != App.User.paypal_email)
			{
				updateProfile = await DisplayAlert("Update PayPal", $"Would you like to make {email.Trim().ToLower()} your default PayPal email?", "Yes", "No");
			}

			PayoutEmailUpdateModel response;

			if (updateProfile)
			{
				// A null payout ID makes this a profile-wide update. App.User is changed only when
				// the response reports success.
				response = await App.Api.UpdatePayoutEmail(email.Trim().ToLower(),null);
				if (response?.success == true)
				{
					App.User.paypal_email = email.Trim().ToLower();
				}
			}
			else
			{
				// Without a profile update, only this payout changes, identified by entry.Id, and
				// the email is sent exactly as typed.
				response = await App.Api.UpdatePayoutEmail(email, entry.Id);
			}

			string title = "", message = "";

			// A null response is treated as a connection problem. Otherwise the server's own
			// message is shown under "Success" or "Error".
			if(response == null)
			{
				title = "Error";
				message = "There was an issue attempting to update your email, please check your connection and try again.";
			}
			else
			{
				title = response.success ? "Success" : "Error";
				message = response.message;
			}

			await DisplayAlert(title, message, "Ok");

			// The page is popped first and the callback runs afterwards, so the opening page
			// updates its labels once it is visible again.
			if (response?.success == true)
			{
				await Navigation.PopAsync();
				UpdateEmail?.Invoke(email);
			}
		}
	}
}
