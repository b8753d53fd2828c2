/*
 * Builds an account-information form step (name, phone, address, country and zip, referral code,
 * password and confirmation) and checks it before finishing the step. Its views bind to a copy of
 * a user model supplied through Set, leaving the untouched original for comparison. Next disables
 * the inputs, validates the entries in list order and then the country picker, and then takes one
 * of three paths. It can save profile changes through the API, register a new user, or hand the
 * edited copy to the callback. Focus moves from entry to entry on Completed, and the last entry's
 * Completed triggers the Next command.
 */
using talraRel;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static talraRel.UI;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public class AccountInfoStepMinimal : ProfileStep
    {
        StackLayout stack;

        /// <summary>
        /// Views whose BindingContext Set replaces with the model copy; the country picker is
        /// included so its CountryInt binding resolves.
        /// </summary>
        List<View> registrationViews;
        /// <summary>
        /// The order of this list fixes both the validation order in Next and the keyboard focus
        /// chain built in the constructor.
        /// </summary>
        List<RegistrationEntry> registrationEntries;

        RegistrationEntry txtFirstName;
        RegistrationEntry txtLastName;
        RegistrationEntry txtPhoneNumber;
        RegistrationEntry txtEmail;
        RegistrationEntry txtPaypalEmail;
        RegistrationEntry txtPassword;
        RegistrationEntry txtPasswordTwo;
        RegistrationEntry txtReferralCode;
        RegistrationEntry txtZip;
        RegistrationPicker pickerCountry;
        RegistrationEntry txtAddress;

        /// <summary>
        /// Shows the bound email as read-only text instead of an editable entry; it gets its own
        /// BindingContext in Set.
        /// </summary>
        CustomLabel emailLabel;

        /// <summary>
        /// Hidden except while a profile save is in progress.
        /// </summary>
        CustomLabel progressLabel;

        CustomButton nextButton;

        /// <summary>
        /// Index 0 of the country list is taken as the United States; a missing picker counts as
        /// not United States, so the Canadian rules apply.
        /// </summary>
        bool IsUnitedStates
        {
            get => pickerCountry?.picker != null && pickerCountry.picker.SelectedIndex == 0;
        }

        /// <summary>
        /// isProfile selects edit-existing-profile mode rather than registration; shouldRegister
        /// decides whether Next registers the user itself or only passes the model on.
        /// </summary>
        public AccountInfoStepMinimal(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
        {
            title = "Account Info";
            accent = "Your contact information and credentials for logging into your account.";

            txtFirstName = new RegistrationEntry("First Name", "*", value => Utilities.IsValid(value), CustomEntry.AutoFillType.FirstName);
            txtFirstName.entry.StyleId = "LandingPage.FirstNameText";
            txtFirstName.entry.Keyboard = Keyboard.Default;
            txtFirstName.entry.SetBinding(Entry.TextProperty, "first_name");

            txtLastName = new RegistrationEntry("Last Name", "*", value => Utilities.IsValid(value), CustomEntry.AutoFillType.LastName);
            txtLastName.entry.StyleId = "LandingPage.LastNameText";
            txtLastName.entry.Keyboard = Keyboard.Default;
            txtLastName.entry.SetBinding(Entry.TextProperty, "last_name");

            // Checks only the raw text length, so "5551234567" (10 characters) passes and
            // "555123456" fails, whatever characters are typed.
            txtPhoneNumber = new RegistrationEntry("Phone Number", "10-digit format.", value => Utilities.IsValid(value) && value.Length >= 10, CustomEntry.AutoFillType.Phone);
            txtPhoneNumber.entry.StyleId = "LandingPage.PhoneNumber";
            txtPhoneNumber.entry.Keyboard = Keyboard.Numeric;
            txtPhoneNumber.entry.Placeholder = "(000)000-0000";
            txtPhoneNumber.entry.SetBinding(Entry.TextProperty, "PhoneNumber");

            pickerCountry = new RegistrationPicker("Country", ContactInfoModel.Countries);
            pickerCountry.picker.WidthRequest = 40;
            pickerCountry.picker.SetBinding(Picker.SelectedIndexProperty, "CountryInt");
            // The lambda reads IsUnitedStates at validation time, not at construction. For the
            // United States any non-empty value passes; otherwise IsValidCanadianZip must report
            // zero mistakes.
            txtZip = new RegistrationEntry("Zip", "*", value => Utilities.IsValid(value) && (IsUnitedStates || Utilities.IsValidCanadianZip(value).Count == 0), CustomEntry.AutoFillType.Zip);
            // Attached before the default selection below, so that assignment also runs this
            // handler and sets up the zip keyboard and placeholder. In registration mode a country
            // change wipes the typed zip, because a zip in the other country's format would not
            // match. IsValid is then called again so the entry's validity reflects the new rules.
            pickerCountry.picker.SelectedIndexChanged += (sender, e) =>
            {
                if (txtZip?.entry is CustomEntry entry)
                {
                    entry.Keyboard = IsUnitedStates ? Keyboard.Numeric : Keyboard.Default;
                    entry.Placeholder = IsUnitedStates ? "00000" : "1A1A1A";

                    if (!isProfile)
                    {
                        entry.Text = string.Empty;
                    }

                    txtZip.IsValid();
                }
            };
            if (!isProfile)
            {
                // In registration mode the country starts at index 0, so the United States rules
                // and keyboard apply.
                pickerCountry.picker.SelectedIndex = 0;
            }
            txtZip.entry.StyleId = "LandingPage.Zip";
            txtZip.entry.Keyboard = Keyboard.Numeric;
            txtZip.entry.SetBinding(Entry.TextProperty, "Zipcode");

            txtAddress = new RegistrationEntry("Address", "*", value => Utilities.IsValid(value), CustomEntry.AutoFillType.Address);
            txtAddress.entry.StyleId = "LandingPage.Address";
            txtAddress.entry.Keyboard = Keyboard.Default;
            txtAddress.entry.SetBinding(Entry.TextProperty, "Address");

            txtEmail = new RegistrationEntry("Email", "test@survey.com format", null, CustomEntry.AutoFillType.Email);
            txtEmail.IsVisible = !isProfile;
            txtEmail.entry.StyleId = "LandingPage.EmailText";
            txtEmail.entry.Keyboard = Keyboard.Email;
            // The entry itself stays disabled; the email is shown through emailLabel, and Toggle
            // never re-enables this entry.
            txtEmail.entry.IsEnabled = false;
            CustomLabel emailHeaderLabel = new CustomLabel(Styles.LabelSmall)
            {
                TextColor = PlaceholderGrey,
                Text = "Email: "
            };
            emailLabel = new CustomLabel(Styles.LabelSmall)
            {
                TextColor = Grey
            };
            emailLabel.SetBinding(Label.TextProperty, "email");
            StackLayout email = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(8, 0, 0, 0),
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 5),
                Children =
                {
                    emailHeaderLabel,
                    emailLabel
                }
            };

            txtPaypalEmail = new RegistrationEntry("PayPal Email", "email@test.com format", null, CustomEntry.AutoFillType.Email);
            txtPaypalEmail.entry.StyleId = "LandingPage.PaypalEmailText";
            txtPaypalEmail.entry.Keyboard = Keyboard.Email;
            txtPaypalEmail.entry.SetBinding(Entry.TextProperty, "paypal_email");
            txtPaypalEmail.entry.Placeholder = "(Optional)";

            txtReferralCode = new RegistrationEntry("Referral Code", null, null, CustomEntry.AutoFillType.None);
            txtReferralCode.IsVisible = !isProfile;

            txtReferralCode.entry.Placeholder = "(Optional)";
            txtReferralCode.entry.StyleId = "LandingPage.ReferralText";
            txtReferralCode.entry.Keyboard = Keyboard.Default;
            txtReferralCode.entry.SetBinding(Entry.TextProperty, "referral_signup");

            // In profile mode an empty password passes, leaving the password unchanged; otherwise
            // at least 6 characters are needed. For example, profile mode with "" is valid, but
            // registration mode with "abc" is not.
            txtPassword = new RegistrationEntry("Password", "At least 6 characters long.", value => (!Utilities.IsValid(value) && isProfile) || (Utilities.IsValid(value) && value.Length >= 6), CustomEntry.AutoFillType.None);
            txtPassword.entry.StyleId = "LandingPage.PasswordText";
            txtPassword.entry.IsPassword = true;
            txtPassword.entry.SetBinding(Entry.TextProperty, "password");

            // Passes when the first password is empty, which matches profile mode leaving it
            // unchanged. Otherwise it must equal the first password exactly, so
            // "secret1"/"secret1" passes and "secret1"/"Secret1" fails. This entry has no binding;
            // it exists only for the comparison.
            txtPasswordTwo = new RegistrationEntry("Confirm password", "Passwords must match.", value => !Utilities.IsValid(txtPassword.entry.Text) || (Utilities.IsValid(value) && value.Equals(txtPassword.entry?.Text)), CustomEntry.AutoFillType.None);
            txtPasswordTwo.entry.StyleId = "LandingPage.Password2Text";
            txtPasswordTwo.entry.IsPassword = true;

            // The command wraps the async Next; Execute returns without waiting for Next to
            // finish.
            nextButton = new CustomButton
            {
                Text = isProfile ? "Update" : "Next",
                StyleId = "LandingPage.AccountInfoNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command(async () => await Next())
            };

            CustomLabel spacer = new CustomLabel(Styles.LabelSmall);
            spacer.TextColor = PlaceholderGrey;
            spacer.HorizontalTextAlignment = TextAlignment.Center;
            spacer.HorizontalOptions = LayoutOptions.FillAndExpand;

            progressLabel = new CustomLabel(Styles.LabelSmall)
            {
                TextColor = PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            stack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    email,
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            txtFirstName,
                            txtLastName
                        }
                    },
                    txtPhoneNumber,
                    txtAddress,
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = 0,
                        Spacing = 0,
                        Children =
                        {
                            pickerCountry,
                            txtZip
                        }
                    },
                    txtReferralCode,
                    txtPassword,
                    txtPasswordTwo,
                    
                    progressLabel,
                    new ContentView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 10, 0, 100),
                        Content = nextButton
                    }
                }
            };
            // Hands the built layout to the step as its displayed view.
            view = stack;

            // In both modes the chain covers only visible, enabled entries in this order.
            // Registration gives First → Last → Phone → Address → Zip → Referral → Password →
            // Confirm. In profile mode the hidden referral entry is skipped, so Zip leads straight
            // to Password.
            registrationEntries = new List<RegistrationEntry>() { txtFirstName, txtLastName, txtPhoneNumber, txtAddress, txtZip, txtReferralCode, txtPassword, txtPasswordTwo }; ;
            RegistrationEntry last = null;
            foreach (RegistrationEntry item in registrationEntries)
            {
                // Hidden or disabled entries are skipped, so focus never lands on a field the user
                // cannot use.
                if(item.IsVisible && item.entry.IsEnabled)
                {
                    if(last != null)
                    {
                        last.entry.OnCompletedFocus = item.entry;
                    }
                    last = item;
                }
            }
            // After the loop, last is the final focusable entry, the confirmation password in both
            // modes.
            if(last?.entry is CustomEntry lastEntry)
            {
                lastEntry.Completed += (sender, args) =>
                {
                    // Runs the command only while the button is enabled; Next disables it, so
                    // pressing return during a running Next does nothing.
                    if (nextButton?.Command != null && nextButton.IsEnabled)
                    {
                        nextButton.Command.Execute(nextButton);
                    }
                };
            }

            // The referral entry and country picker are appended to the entries to form the list
            // Set binds.
            registrationViews = registrationEntries.Select(x => x as View).Concat(new List<View>() { txtReferralCode, pickerCountry }).ToList();

            TrackingHelper.TrackEvent("Registration", title, "Shown");
        }

        /// <summary>
        /// Edits reach only the copy through the bindings, so originalModel keeps the loaded values
        /// that Next compares against. A null model gives a null copy and binding context.
        /// </summary>
        public override Task Set(UserModel model)
        {
            originalModel = model;
            changeModel = model?.Copy();

            foreach (var item in registrationViews.AsNotNull())
            {
                item.BindingContext = changeModel;
            }
            emailLabel.BindingContext = changeModel;

            // Prefills the zip from location only in registration mode, and only when neither the
            // entry nor the model already has one.
            if(string.IsNullOrEmpty(txtZip?.entry?.Text) && string.IsNullOrEmpty(changeModel?.Zipcode) && !this.isProfile)
            {
                // The location lookup runs off the UI thread and is not awaited, so Set returns at
                // once; control changes are posted back to the main thread.
                Task.Run(async () =>
                {
                    GeoUtilities.GeoModel localGeo = await GeoUtilities.GetLocalGeoAsync();
                    if (localGeo != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (Utilities.IsValid(localGeo.zip))
                            {
                                // Checked again on the main thread because the user may have typed
                                // a zip, or Next may have disabled the inputs, while the lookup
                                // ran.
                                if (txtZip?.entry is CustomEntry zipEntry && zipEntry.IsEnabled && string.IsNullOrEmpty(zipEntry.Text))
                                {
                                    zipEntry.Text = localGeo.zip;

                                    if (pickerCountry?.picker is CustomPicker picker && picker.IsEnabled)
                                    {
                                        // The location's country value is cast directly to a
                                        // picker index, so it must follow the same order as
                                        // ContactInfoModel.Countries.
                                        picker.SelectedIndex = (int)localGeo.country;
                                    }
                                }
                            }
                        });
                    }
                });
            }
            
            return Task.FromResult(true);
        }

        /// <summary>
        /// Disables the button and inputs first so the fields cannot change during the async
        /// checks. All paths except the two early returns end at the shared tail that re-enables
        /// everything.
        /// </summary>
        async Task Next()
        {
            nextButton.IsEnabled = false;

            List<IValidation> elements = registrationEntries.Select(x => x as IValidation).Concat(new List<IValidation>() { pickerCountry }).ToList();
            Toggle(false);

            // FirstOrDefault stops at the first failing element, so elements after it are not
            // validated on this pass.
            IValidation invalidElement = elements.FirstOrDefault(x => !x.IsValid());
            if (invalidElement == null)
            {
                // If either model is null in profile mode, nothing is saved and control falls to
                // the tail.
                if (isProfile && changeModel != null && originalModel != null)
                {
                    if (originalModel.IsProfileChange(changeModel))
                    {
                        var paypalEmail = changeModel?.paypal_email;
                        // The PayPal check runs only for a non-empty PayPal email that differs
                        // from the login email. StupidCheck returns a list of suspected mistakes,
                        // and an empty list means no prompt.
                        if (Utilities.IsValid(paypalEmail) && paypalEmail != originalModel.email)
                        {
                            var possibleMistakes = Utilities.StupidCheck(paypalEmail);
                            if (possibleMistakes.HasItems())
                            {
                                // Choosing cancel restores the form and returns early, so no save
                                // happens.
                                if (!await page.DisplayAlert("Are you sure?", "The PayPal Email you have entered: \"" + paypalEmail + "\" contains one or more common mistakes:\n\n-" + possibleMistakes.Stringify("\n-") + "\n\nAre you sure you entered it correctly?", "Yes, Continue", "No, Cancel"))
                                {
                                    nextButton.IsEnabled = true;
                                    progressLabel.IsVisible = false;
                                    Toggle(true);
                                    return;
                                }
                            }
                        }

                        // Stops before any network call when ConnectedMsg reports false, restoring
                        // the controls as the cancel path does.
                        if (!await UI.ConnectedMsg(page))
                        {
                            nextButton.IsEnabled = true;
                            progressLabel.IsVisible = false;
                            Toggle(true);
                            return;
                        }
                        // A changed address or zip offers to copy it into the shipping fields.
                        // Only the fields that changed are copied. Street2 is cleared because the
                        // new street1 replaces the whole old shipping street.
                        if (originalModel.contact_info.address != changeModel.contact_info.address || originalModel.contact_info.zipcode != changeModel.contact_info.zipcode)
                        {
                            if(await page.DisplayAlert("New Address", "Would you like to update your shipping address to the new address as well?", "Yes", "No"))
                            {
                                if(originalModel.contact_info.address != changeModel.contact_info.address)
                                {
                                    changeModel.contact_info.shipping_street1 = changeModel.contact_info.address;
                                    changeModel.contact_info.shipping_street2 = string.Empty;
                                }

                                if(originalModel.contact_info.zipcode != changeModel.contact_info.zipcode)
                                {
                                    changeModel.contact_info.shipping_zip = changeModel.contact_info.zipcode;
                                }
                            }
                        }
                        progressLabel.Text = "Saving info...";
                        progressLabel.IsVisible = true;

                        UserModel newUser = await API.RequestUserUpdate(changeModel);
                        // The save counts as successful only when the returned user has a
                        // last_profile_update that is set and differs from the one sent. For
                        // example, sending T1 and getting back T2 succeeds, while getting back T1
                        // or default shows the error alert.
                        if (newUser != null && newUser.last_profile_update != default && newUser.last_profile_update != changeModel.last_profile_update)
                        {
                            await page.DisplayAlert("Information Updated", null, "Okay");

                            // The callback receives the server's returned model rather than the
                            // local copy.
                            callback?.SetModel(newUser);
                            StepFinished(false);
                        }
                        else
                        {
                            await page.DisplayAlert("Error during update", "Please try again later", "Okay");
                        }
                    }
                    else
                    {
                        // With no changes, the step still finishes after telling the user.
                        progressLabel.IsVisible = true;
                        await page.DisplayAlert("Profile Update", "No changes have been made", "Okay");
                        StepFinished(false);
                    }
                }

                // Registration mode: with shouldRegister the step finishes only when RegisterUser
                // reports success; otherwise the edited copy goes to the callback unsaved.
                if(!isProfile)
                {
                    if (shouldRegister)
                    {
                        if (await RegisterUser())
                        {
                            StepFinished(true);
                        }
                    }
                    else
                    {
                        callback?.SetModel(changeModel);
                        StepFinished(true);
                    }
                }
            }
            else 
            {
                // Only a non-United-States zip failure gets an alert listing the format mistakes.
                // The alert is not awaited, so the tail below re-enables the controls while it is
                // shown.
                if(invalidElement == txtZip && !IsUnitedStates)
                {
                    var zip = txtZip.entry.Text;
                    page.DisplayAlert("Invalid Zip Code", "\"" + zip + "\" was not in the correct format for a valid Canadian zip code and it looks like it contains one or more common mistakes:\n\n-" + Utilities.IsValidCanadianZip(zip).Stringify("\n-") + "\n\nPlease correct the zip code and try again", "Ok");
                }
                else
                {
                    // When the failing element is an entry, focus moves to it; a failing picker
                    // matches no entry, so nothing is focused.
                    RegistrationEntry entry = registrationEntries.FirstOrDefault(x => x == invalidElement);
                    entry?.entry?.Focus();
                }
            }

            nextButton.IsEnabled = true;
            progressLabel.IsVisible = false;
            Toggle(true);
        }

        /// <summary>
        /// Enables or disables the entry controls of every registration entry plus the referral
        /// entry and country picker. The email entry is never included, so it stays disabled.
        /// </summary>
        void Toggle(bool isEnabled)
        {
            foreach (var item in registrationEntries.AsNotNull().Select(x => x.entry as View).Concat(new List<View>() { txtReferralCode.entry as View, pickerCountry.picker as View }).ToList())
            {
                item.IsEnabled = isEnabled;
            }
        }
    }
}
