/*
 * Lets the user set or clear one outside profile field of their social integrations and save it
 * through a user update. The constructor reads the current value through getValue to fill the
 * entry and to decide whether Remove shows. Save and Remove both go through Update, which builds a
 * copy of the user with a fresh integrations object, applies setValue, sends it, and then rereads
 * the field from App.User through getValue to judge success. The callback is told whenever the
 * page disappears, whether after a save or a back press.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Links one outside profile to the account: the user enters the profile link, which is saved
    /// with the user through the profile update, or removes it. The callback hears when the page
    /// closes.
    /// </summary>
    public class IntegrationPage : CustomPage
    {
        public interface IIntegrationCallback
        {
            void OnIntegrationClose();
        }

        /// <summary>
        /// Reads the edited field from an integrations object; Update also uses it after sending to
        /// check whether App.User now holds the new value.
        /// </summary>
        private readonly Func<SocialIntegrationsModel, string> getValue;
        private readonly Action<SocialIntegrationsModel, string> setValue;
        private readonly IIntegrationCallback callback;

        CustomEntry txtProfile;
        CustomButton btnSave;
        CustomButton btnRemove;

        public IntegrationPage(string title, string description, Func<SocialIntegrationsModel, string> getValue, Action<SocialIntegrationsModel, string> setValue, IIntegrationCallback callback)
        {
            this.getValue = getValue;
            this.setValue = setValue;
            this.callback = callback;

            Title = title;

            // With no user or no integrations, the field is read from a fresh model instead.
            var current = getValue(App.User?.social_media_integrations ?? new SocialIntegrationsModel());

            var lblDescription = new CustomLabel(UI.Styles.LabelMedium) { Text = description };

            txtProfile = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "PROFILE LINK", Keyboard = Keyboard.Url, Text = current };

            btnSave = new CustomButton()
            {
                Text = "SAVE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true
            };
            btnSave.Command = new Command(async () =>
            {
                // Blank or whitespace-only input is refused; clearing the field goes through
                // Remove instead.
                if (string.IsNullOrWhiteSpace(txtProfile.Text))
                {
                    await DisplayAlert("Sorry", "The profile link is blank", "OK");
                    return;
                }

                // Surrounding whitespace is trimmed, so Update's read-back check compares against
                // the trimmed text.
                await Update(txtProfile.Text.Trim());
            });

            btnRemove = new CustomButton()
            {
                Text = "REMOVE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = !string.IsNullOrEmpty(current)
            };
            btnRemove.Command = new Command(async () =>
            {
                if (await DisplayAlert("Remove", $"Remove the linked {title} profile from your account?", "Yes", "No"))
                {
                    // Null clears the field, so success then means App.User's field reads back as
                    // null.
                    await Update(null);
                }
            });

            Content = new ScrollView
            {
                Content = new StackLayout() { Padding = 10, Children = { lblDescription, txtProfile, btnSave, btnRemove } }
            };

            Disappearing += (sender, e) => callback?.OnIntegrationClose();
        }

        private async Task Update(string value)
        {
            // Without a signed-in user, nothing is sent and the page stays open.
            if (App.User == null) return;

            btnSave.IsEnabled = false;
            btnRemove.IsEnabled = false;
            UI.Busy(this);

            // The copy is shallow, so a new integrations object is built rather than editing the
            // shared one, leaving App.User's own object unchanged here.
            var change = (UserModel)App.User.Copy();
            // Only these three tokens are carried over; setValue then overwrites the field being
            // edited.
            var integrations = new SocialIntegrationsModel
            {
                facebook_token = App.User.social_media_integrations?.facebook_token,
                linkedin_token = App.User.social_media_integrations?.linkedin_token,
                twitter_token = App.User.social_media_integrations?.twitter_token
            };
            setValue(integrations, value);
            change.social_media_integrations = integrations;

            await API.RequestUserUpdate(change);

            UI.NotBusy(this);
            btnSave.IsEnabled = true;
            btnRemove.IsEnabled = true;

            // Success is judged by whether App.User now holds exactly the sent value; for example,
            // after Remove a null field counts as saved.
            if (getValue(App.User?.social_media_integrations ?? new SocialIntegrationsModel()) == value)
            {
                await PopAsync();
            }
            else
            {
                await DisplayAlert("Error", "There was an issue updating your profile, please check your connection and try again.", "Ok");
            }
        }
    }
}
