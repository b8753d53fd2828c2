/*
 * Shows a modal form for entering a payment email and saving it to the user's profile. Set keeps
 * the passed user as originalModel and binds the entry to a copy, so edits touch only changeModel
 * until a save succeeds. Next validates the entry, compares the copy with the original, checks the
 * connection and sends the update. Only a response with a new profile timestamp counts as saved;
 * then Updated gets the returned user and the modal closes. Toggle disables the button and entries
 * for the length of Next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public class PaymentInfoModalMinimal : CustomPage
    {
        /// <summary>
        /// Called with the user returned by a successful save, so the opener can replace its own
        /// user.
        /// </summary>
        public Action<UserModel> Updated { get; set; }
        public UserModel changeModel { get; set; }
        public UserModel originalModel { get; set; }
        private StackLayout stack;
        private RegistrationEntry txtPaypalEmail;
        private CustomLabel progressLabel;
        private CustomButton nextButton;
        private List<RegistrationEntry> registrationEntries;

        public PaymentInfoModalMinimal(UserModel userModel)
        {
            Title = "Payment Info";
            // Closes the modal; a failure to pop is logged as a warning and not thrown.
            var toolbatItem = new ToolbarItem("Close", "", async () =>
            {
                try
                {
                    await Navigation.PopModalAsync(App.ShouldAnimate);
                }
                catch (Exception ex)
                {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                }
            }, ToolbarItemOrder.Default, 0);
            ToolbarItems.Add(toolbatItem);

            CustomLabel instructionsLabel = new CustomLabel(UI.Styles.LabelSmall)
            {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "You can add your Paypal account so we can get you paid faster for the work you do."
            };

            // Valid only when the text passes both the general check and the email format check.
            txtPaypalEmail = new RegistrationEntry("PayPal Email", "email@test.com format", x => Utilities.IsValid(x) && Utilities.IsValidEmail(x), CustomEntry.AutoFillType.Email);
            txtPaypalEmail.entry.StyleId = "LandingPage.PaypalEmailText";
            txtPaypalEmail.entry.Keyboard = Keyboard.Email;
            // Bound by path to the binding context that Set assigns, so typing writes into
            // changeModel.
            txtPaypalEmail.entry.SetBinding(Entry.TextProperty, "paypal_email");

            nextButton = new CustomButton()
            {
                Text = "Add Paypal",
                StyleId = "LandingPage.SchedulingNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command(async () =>
                {
                    await Next();
                })
            };

            progressLabel = new CustomLabel(UI.Styles.LabelSmall);
            progressLabel.TextColor = UI.PlaceholderGrey;
            progressLabel.HorizontalTextAlignment = TextAlignment.Center;
            progressLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            progressLabel.IsVisible = false;

            stack = new StackLayout
            {
                Padding = new Thickness(20, 20),
                Spacing = 12,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Vertical,
                Children =
                    {
                        instructionsLabel,
                        txtPaypalEmail,
                        progressLabel,
                        new ContentView()
                        {
                          HorizontalOptions = LayoutOptions.FillAndExpand,
                          Padding = new Thickness(0, 20, 0, 100),
                          Content = nextButton
                        }
                    }
            };

            Content = stack;

            registrationEntries = new List<RegistrationEntry>
            {
                txtPaypalEmail
            };

            // Chains focus through visible, enabled entries, each one's OnCompletedFocus pointing
            // at the next. With the single entry here no link is made, and it simply becomes the
            // last entry.
            RegistrationEntry prevEntry = null;
            foreach (var entry in registrationEntries)
            {
                if (entry.IsVisible && entry.entry.IsEnabled)
                {
                    if (prevEntry != null)
                    {
                        prevEntry.entry.OnCompletedFocus = entry.entry;
                    }

                    prevEntry = entry;
                }
            }

            // Completing the last entry runs the save command, but only while the button is
            // enabled, so it can't start a second save while Next is running.
            if (prevEntry?.entry != null)
            {
                prevEntry.entry.Completed += (sender, args) =>
                {
                    if (nextButton?.Command != null && nextButton.IsEnabled)
                    {
                        nextButton.Command.Execute(nextButton);
                    }
                };
            }

            // Runs before any edit is possible, so the entry has a binding context.
            Set(userModel);

            TrackingHelper.TrackEvent("Registration", Title, "Shown");
        }

        /// <summary>
        /// Works synchronously and returns a completed task. A null model gives a null copy, and
        /// Next then skips saving.
        /// </summary>
        public Task Set(UserModel model)
        {
            originalModel = model;
            changeModel = (UserModel)model?.Copy();
            txtPaypalEmail.BindingContext = changeModel;
            return Task.FromResult(true);
        }

        async Task Next()
        {
            var validationEntries = registrationEntries.Select(x => (IValidation)x).ToList();

            Toggle(false);

            // The first failing entry decides the message; the email entry is the only one.
            var invalidEntry = validationEntries.FirstOrDefault(x => !x.IsValid());
            if (invalidEntry != null && invalidEntry == txtPaypalEmail)
            {
                await DisplayAlert("Invalid Email", "Please enter a valid email.", "Okay");
            }
            else if (invalidEntry == null && changeModel != null && originalModel != null)
            {
                // Nothing is sent unless the copy differs from the original profile.
                if (originalModel.IsProfileChange(changeModel))
                {
                    // With no connection the method returns early, so it hides the label and
                    // enables the controls itself.
                    if (!await UI.ConnectedMsg(this))
                    {
                        progressLabel.IsVisible = false;
                        Toggle(true);
                        return;
                    }
                    progressLabel.Text = "Saving info...";
                    progressLabel.IsVisible = true;

                    var newUser = await API.RequestUserUpdate(changeModel, false, false);
                    // The save counts only if the server returned a user whose last_profile_update
                    // is set and differs from the copy's, which shows the profile was really
                    // written.
                    if (newUser != null && newUser.last_profile_update != default(DateTime) && newUser.last_profile_update != changeModel.last_profile_update)
                    {
                        await DisplayAlert("Paypal Added", null, "Okay");
                        Updated?.Invoke(newUser);
                        try
                        {
                            await Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                        catch (Exception ex)
                        {
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                    }
                    else
                    {
                        await DisplayAlert("Error during update", "Please try again later", "Okay");
                    }
                }
                else
                {
                    progressLabel.IsVisible = true;
                    await DisplayAlert("Profile Update", "No changes have been made", "Okay");
                }
            }
            // Every path but the early return ends here, leaving the controls usable after alerts
            // or a failed save.
            progressLabel.IsVisible = false;
            Toggle(true);
        }

        /// <summary>
        /// Disables the button and each entry's text field together, so the input can't change
        /// while a save is in progress.
        /// </summary>
        private void Toggle(bool isEnabled)
        {
            nextButton.IsEnabled = isEnabled;

            var items = registrationEntries.AsNotNull().Select(x => x.entry).ToList();

            foreach (var item in items)
            {
                item.IsEnabled = isEnabled;
            }
        }
    }
}
