/*
 * Presents a shipping-address form with street, zip, city, state and a vehicle-access picker, as
 * one step of a profile or registration flow. The constructor builds and chains the controls. Set
 * must run before Next: it copies the incoming model and binds every control to that copy, so
 * edits never touch the original. Next validates the controls in a fixed order and then saves
 * through the API in profile mode, or hands the edited copy to the callback in registration mode.
 * It also reports the first invalid control to the user.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;

namespace talraRel.Standard.Pages.User
{
    public class ShippingInfoStep : ProfileStep
    {
        StackLayout stack;

        /// <summary>
        /// The five entries plus the vehicle picker; Set assigns each of them the edited model as
        /// its binding context.
        /// </summary>
        List<View> registrationViews;

        /// <summary>
        /// Order here fixes both the keyboard focus chain and the validation order used in Next.
        /// </summary>
        List<RegistrationEntry> registrationEntries;

        RegistrationEntry txtStreetAddress1;

        RegistrationEntry txtStreetAddress2;

        RegistrationEntry txtCity;

        RegistrationEntry txtState;

        RegistrationEntry txtZip;

        CustomLabel progressLabel;

        CustomButton nextButton;

        RegistrationPicker vehicleAccessPicker;

        /// <summary>
        /// Starts true, so the zip keyboard and placeholder begin in US form until Set reads the
        /// model's country.
        /// </summary>
        bool IsUnitedStates = true;

        public ShippingInfoStep(bool isProfile) : base(isProfile, false)
        {
            title = "Shipping Info";
            accent = "Your information for projects that require shipping.";
            txtStreetAddress2 = new RegistrationEntry("Street Address 2", null);
            txtStreetAddress2.entry.StyleId = "LandingPage.StreetAddress2Entry";
            txtStreetAddress2.entry.Keyboard = Keyboard.Default;
            txtStreetAddress2.entry.SetBinding(Entry.TextProperty, "contact_info.shipping_street2");
            // The validator closure reads IsUnitedStates when it runs, not when it is built. For a
            // model with CountryInt 1, a zip passes only if IsValid holds and IsValidCanadianZip
            // returns no mistakes. For CountryInt 0, IsValid alone decides.
            txtZip = new RegistrationEntry(
                "Zip", "*",
                value => value.IsValid() && (IsUnitedStates || value.IsValidCanadianZip().Count == 0),
                CustomEntry.AutoFillType.Zip
            );
            txtZip.entry.StyleId = "LandingPage.StreetZipEntry";
            txtZip.entry.Keyboard = IsUnitedStates ? Keyboard.Numeric : Keyboard.Default;
            txtZip.entry.Placeholder = IsUnitedStates ? "00000" : "1A1A1A";
            txtZip.entry.SetBinding(Entry.TextProperty, "contact_info.shipping_zip");
            txtStreetAddress1 = new RegistrationEntry(
                "Street Address 1", "*",
                value => value.IsValid(),
                CustomEntry.AutoFillType.Address
            );
            txtStreetAddress1.entry.StyleId = "LandingPage.StreetAddressEntry";
            txtStreetAddress1.entry.Keyboard = Keyboard.Default;
            txtStreetAddress1.entry.SetBinding(Entry.TextProperty, "contact_info.shipping_street1");
            txtCity = new RegistrationEntry(
                "City", "*",
                value => value.IsValid()
            );
            txtCity.entry.StyleId = "LandingPage.ShippingCityEntry";
            txtCity.entry.SetBinding(Entry.TextProperty, "contact_info.shipping_city");
            txtState = new RegistrationEntry(
                "State", "*",
                value => value.IsValid()
            );
            txtState.entry.StyleId = "LandingPage.ShippingStateEntry";
            txtState.entry.SetBinding(Entry.TextProperty, "contact_info.shipping_state");
            // Only an index above zero passes, so the first choice counts as no selection.
            vehicleAccessPicker = new RegistrationPicker("My Vehicle Access and Type...", UserModel.vehicle_access_choices.Select(x => x.label).ToList(), null, value => value > 0);
            vehicleAccessPicker.picker.SetBinding(Picker.SelectedIndexProperty, "vehicle_access_index");
            nextButton = new CustomButton()
            {
                Text = "Update",
                StyleId = "LandingPage.ShippingInfoUpdate",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command(async () => await Next())
            };
            // The button reads "Update" in profile mode and "Next" in the registration flow.
            if (!isProfile)
                nextButton.Text = "Next";
            progressLabel = new CustomLabel(UI.Styles.LabelSmall)
            {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
            };
            stack = new StackLayout()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    txtStreetAddress1,
                    txtStreetAddress2,

                    txtZip,

                    txtCity,

                    txtState,

                    vehicleAccessPicker,

                    progressLabel,

                    new ContentView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 10, 0, 100),
                        Content = nextButton
                    }
                }
            };
            view = stack;
            registrationEntries = new List<RegistrationEntry> { txtStreetAddress1, txtStreetAddress2, txtZip, txtCity, txtState };
            // Links each visible, enabled entry's completion to the next such entry, so pressing
            // return walks down the form and skips hidden or disabled fields.
            RegistrationEntry last = null;
            foreach (var r in registrationEntries)
            {
                if (r.IsVisible == false || r.entry.IsEnabled == false) continue;
                if (last != null)
                    last.entry.OnCompletedFocus = r.entry;
                last = r;
            }
            if (last?.entry != null)
            {
                // Completing the last reachable entry acts like tapping the button, but only while
                // the button is enabled, so it can't start a second Next during a save.
                last.entry.Completed += (sender, args) =>
                {
                    if (nextButton?.Command != null && nextButton.IsEnabled)
                        nextButton.Command.Execute(nextButton);
                };
            }
            registrationViews = registrationEntries.Select(x => (View)x).ToList();
            registrationViews.Add(vehicleAccessPicker);
            TrackingHelper.TrackEvent("Registration", title, "Shown");
        }

        public override Task Set(UserModel model)
        {
            originalModel = model;
            // Edits go to a copy so that Next can compare it with originalModel to detect changes.
            changeModel = (UserModel)model?.Copy();
            // Country 0 selects US zip rules; any other value selects Canadian rules for the
            // keyboard, placeholder and validator.
            IsUnitedStates = model.CountryInt == 0;
            txtZip.entry.Keyboard = IsUnitedStates ? Keyboard.Numeric : Keyboard.Default;
            txtZip.entry.Placeholder = IsUnitedStates ? "00000" : "1A1A1A";
            // In the registration flow, an address or zipcode already on the model fills the
            // shipping fields, overwriting any shipping values the copy held.
            if (!isProfile)
            {
                if (!string.IsNullOrEmpty(changeModel?.Address))
                    changeModel.contact_info.shipping_street1 = changeModel.Address;
                if (!string.IsNullOrEmpty(changeModel?.Zipcode))
                    changeModel.contact_info.shipping_zip = changeModel.Zipcode;
            }
            foreach (var v in registrationViews.AsNotNull())
                v.BindingContext = changeModel;
            return Task.FromResult(true);
        }

        async Task Next()
        {
            // Disabling the button and the inputs first stops a second tap or edits while
            // validation, alerts or the save are awaited.
            nextButton.IsEnabled = false;
            List<IValidation> all = registrationEntries.Select(x => (IValidation)x).ToList();
            all.Add(vehicleAccessPicker);
            Toggle(false);
            // Picks the first failure in the order street 1, street 2, zip, city, state, picker.
            // Only that one control is reported.
            IValidation invalidElement = all.FirstOrDefault(x => !x.IsValid());
            if (invalidElement == null)
            {
                if (changeModel != null && originalModel != null)
                {
                    // If nothing changed, the step still finishes, via the branch at 208, after a
                    // notice and without an API call.
                    if (originalModel.IsProfileChange(changeModel))
                    {
                        if (isProfile)
                        {
                            // Without a connection, this path restores the controls itself because
                            // it returns before the shared cleanup at the end.
                            if (await UI.ConnectedMsg(page) == false)
                            {
                                nextButton.IsEnabled = true;
                                progressLabel.IsVisible = false;
                                Toggle(true);
                                return;
                            }
                            progressLabel.Text = "Saving info...";
                            progressLabel.IsVisible = true;
                            UserModel newUser = await API.RequestUserUpdate(changeModel, false, false);
                            // Success is judged by the server returning a set last_profile_update
                            // that differs from the copy's. A null result or an unchanged
                            // timestamp counts as failure, and the form stays open.
                            if (newUser != null && newUser.last_profile_update != default(System.DateTime) && newUser.last_profile_update != changeModel.last_profile_update)
                            {
                                await page.DisplayAlert("Information Updated", null, "Okay");
                                if (callback != null)
                                    callback.SetModel(newUser);
                                // After a save, the callback receives the server's user, not the
                                // local copy.
                                StepFinished(false);
                            }
                            else
                                await page.DisplayAlert("Error during update", "Please try again later", "Okay");
                        }
                        else
                        {
                            // In registration mode nothing is sent to the server here; the
                            // callback gets the edited copy and the flow moves on.
                            if (callback != null)
                                callback.SetModel(changeModel);
                            StepFinished(true);
                        }
                    }
                    else
                    {
                        progressLabel.IsVisible = true;
                        await page.DisplayAlert("Profile Update", "No changes have been made", "Okay");
                        StepFinished(false);
                    }
                }
            }
            else if (invalidElement == txtZip && !IsUnitedStates)
            {
                string zip = txtZip.entry.Text;
                // Lists each mistake IsValidCanadianZip found on its own line, each prefixed with
                // a dash, e.g. two mistakes give "-first" and "-second" on separate lines.
                page.DisplayAlert("Invalid Zip Code", $"\"{zip}\" was not in the correct format for a valid Canadian zip code and it looks like it contains one or more common mistakes:\n\n-{Utilities.IsValidCanadianZip(zip).Stringify("\n-", "{0}")}\n\nPlease correct the zip code and try again", "Ok");
            }
            else if (invalidElement == vehicleAccessPicker)
            {
                await page.DisplayAlert("Vehicle Access", "Please select your Vehicle Access/Type.", "Okay");
            }
            else
            {
                // Any other invalid control is an entry, which gets focus so the user can correct
                // it directly.
                RegistrationEntry invalidEntry = registrationEntries.FirstOrDefault(x => x == invalidElement);
                invalidEntry?.entry.Focus();
            }
            // Shared cleanup for every branch that reaches the end, including after StepFinished,
            // re-enabling input and hiding the progress text.
            nextButton.IsEnabled = true;
            progressLabel.IsVisible = false;
            Toggle(true);
        }

        /// <summary>
        /// Turns the entry controls and the picker on or off together; the button's enabled state
        /// is managed separately in Next.
        /// </summary>
        void Toggle(bool isEnabled)
        {
            foreach (View v in registrationEntries.AsNotNull().Select(x => x.entry).ToList())
                v.IsEnabled = isEnabled;
            vehicleAccessPicker.picker.IsEnabled = isEnabled;
        }
    }
}
