/*
 * A profile or registration step collects scheduling preferences, how the user heard about the
 * service, experience, car ownership and, during registration only, age and terms consent. The
 * constructor builds each control and binds it by property name to UserModel. Set must then run so
 * those bindings point at an editable copy of the model. Next validates, then either posts a
 * profile update or registers the user or passes the copy on, and finishes the step through the
 * inherited StepFinished. Toggle disables the controls while Next awaits and re-enables them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel.Standard.Pages.User
{
    public class SchedulingStep : ProfileStep
    {
        /// <summary>
        /// Root layout, which the constructor also assigns to the inherited view field.
        /// </summary>
        StackLayout stack;
        /// <summary>
        /// Controls whose BindingContext Set replaces with the copied model.
        /// </summary>
        List<View> registrationViews;

        RegistrationPicker preferredTravelPicker;

        RegistrationPicker experiencePicker;

        RegistrationPicker appReferralPicker;
        RegistrationCheckbox checkboxOwnCar;
        RegistrationCheckbox checkboxSaturdays;
        RegistrationCheckbox checkboxSundays;
        RegistrationCheckbox checkboxRecurring;
        RegistrationCheckbox checkboxTos;
        RegistrationCheckbox checkboxEighteen;
        RegistrationPicker preferredHoursPicker;

        /// <summary>
        /// Hidden status text, shown only while a profile save is in progress.
        /// </summary>
        CustomLabel progressLabel;
        CustomButton nextButton;

        /// <summary>
        /// Builds every control, binds it and lays it out, but binds no model; the binding contexts
        /// stay empty until Set is called.
        /// </summary>
        public SchedulingStep(bool isProfile, bool shouldRegister = false) : base(isProfile, shouldRegister)
        {
            title = "Scheduling";
            accent = "These settings will help us recommend projects according to your availability.";

            // The picker lists the choice labels in order, and SelectedIndex is bound to
            // preferred_travel_index, so the model stores a position in preferred_travel_choices
            // rather than a label.
            preferredTravelPicker = new RegistrationPicker("I'm willing to travel...", UserModel.preferred_travel_choices.Select(x => x.label).ToList());
            preferredTravelPicker.picker.SetBinding(Picker.SelectedIndexProperty, nameof(UserModel.preferred_travel_index));

            checkboxSaturdays = new RegistrationCheckbox("I'm willing to complete projects on Saturdays. (Optional)");
            checkboxSaturdays.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(UserModel.available_saturdays));

            checkboxSundays = new RegistrationCheckbox("I'm willing to complete projects on Sundays. (Optional)");
            checkboxSundays.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(UserModel.available_sundays));

            checkboxRecurring = new RegistrationCheckbox("I'm willing to revisit the same stores on a consistent basis. (Optional)");
            checkboxRecurring.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(UserModel.available_recurring));

            // Same scheme as the travel picker: the model keeps an index into preferred_hours.
            preferredHoursPicker = new RegistrationPicker("I'd prefer to do projects...", UserModel.preferred_hours.Select(x => x.label).ToList());
            preferredHoursPicker.picker.SetBinding(Picker.SelectedIndexProperty, nameof(UserModel.preferred_hours_index));

            // The validation rule treats index 0 as not answered, so a selection of 0 fails and a
            // selection of 2 passes. Next lists this picker for validation whether or not it is
            // visible.
            appReferralPicker = new RegistrationPicker("How did you hear about us?", UserModel.app_referral_type_choices.Select(x => x.label).ToList(), validationRule: value => value > 0);
            appReferralPicker.IsVisible = !isProfile; // Hidden because users shouldn't ever be able to modify it, only admins
            appReferralPicker.picker.SetBinding(Picker.SelectedIndexProperty, nameof(UserModel.app_referral_type_index));

            checkboxOwnCar = new RegistrationCheckbox("I own a car (Optional).");
            checkboxOwnCar.checkbox.SetBinding(CustomCheckbox.CheckedProperty, nameof(UserModel.has_car));

            experiencePicker = new RegistrationPicker("My experience is...", new List<string> {
                "None. This is all new to me!",
                "Part-time merchandising.",
                "Full-time merchandising."
            });
            // The stored registration_experience value is the position in this three-item list,
            // from 0 to 2.
            experiencePicker.picker.SetBinding(Picker.SelectedIndexProperty, nameof(UserModel.registration_experience));

            #region Controls
            // Tapping the button runs Next asynchronously. The label reads Update in profile mode
            // and Next in registration.
            nextButton = new CustomButton
            {
                Text = isProfile ? "Update" : "Next",
                StyleId = "LandingPage.SchedulingNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command(async () =>
                {
                    await Next();
                })
            };
            #endregion

            // ToS and age requirements must be hidden for profile view
            checkboxEighteen = new RegistrationCheckbox("I am at least 18 years old.", isRequired: true) { isRequired = true, IsVisible = !this.isProfile };

            #region ToS
            // Heading above the three tappable links inside the terms checkbox.
            var termsLabel = new CustomLabel(UI.Styles.LabelMedium)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "I have read and agree to the...",
                FontSize = 14,
                TextColor = UI.LightBlack
            };

            // Each of the three link labels opens a modal web page when tapped. The surrounding
            // grey spans supply the joining words of the sentence.
            var innerLabel1 = new FormattedString();
            innerLabel1.Spans.Add(new Span { Text = "Terms And Conditions,", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight });
            var tosLabel1 = new CustomLabel
            {
                FormattedText = innerLabel1,
                VerticalTextAlignment = TextAlignment.Center
            };

            tosLabel1.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new CustomCommand(async () =>
                {
                    // The page is wrapped in a NavigationPage so it shows a styled bar with a
                    // title. App.ShouldAnimate decides whether the modal push animates.
                    await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://vendor.example/Home/MobileTandC", "Terms And Conditions", true))
                    {
                        BarTextColor = UI.White,
                        BarBackgroundColor = UI.Highlight,
                        BackgroundColor = UI.White
                    }, App.ShouldAnimate);
                })
            });

            var innerLabel2 = new FormattedString();
            innerLabel2.Spans.Add(new Span { Text = " the ", FontSize = UI.FontSize.Small, ForegroundColor = UI.PlaceholderGrey });
            innerLabel2.Spans.Add(new Span { Text = "Privacy Policy,", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight });
            var tosLabel2 = new CustomLabel
            {
                FormattedText = innerLabel2,
                VerticalTextAlignment = TextAlignment.Center
            };

            tosLabel2.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new CustomCommand(async () =>
                {
                    await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://vendor.example/Home/Privacy", "Privacy Policy", true))
                    {
                        BarTextColor = UI.White,
                        BarBackgroundColor = UI.Highlight,
                        BackgroundColor = UI.White
                    }, App.ShouldAnimate);
                })
            });

            var innerLabel3 = new FormattedString();
            innerLabel3.Spans.Add(new Span { Text = "and the ", FontSize = UI.FontSize.Small, ForegroundColor = UI.PlaceholderGrey });
            innerLabel3.Spans.Add(new Span { Text = "Code of Conduct", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight });
            var tosLabel3 = new CustomLabel
            {
                FormattedText = innerLabel3,
                VerticalTextAlignment = TextAlignment.Center
            };

            tosLabel3.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new CustomCommand(async () =>
                {
                    await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://support.vendor.example/hc/en-us/articles/115005317103-Code-of-Conduct", "Code of Conduct", true))
                    {
                        BarTextColor = UI.White,
                        BarBackgroundColor = UI.Highlight,
                        BackgroundColor = UI.White
                    }, App.ShouldAnimate);
                })
            });

            // The first two links sit side by side on one row, with the third link on its own line
            // below them.
            var tosTitleLayout = new StackLayout
            {
                Padding = 0,
                Spacing = 3,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    termsLabel,
                    new StackLayout {
                        Spacing = 0,
                        Padding = 0,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            tosLabel1,
                            tosLabel2
                        },
                    },
                    tosLabel3
                }
            };
            // The custom layout replaces plain text as the checkbox content. This box and the age
            // box are not bound to the model, so their state exists only in the controls.
            checkboxTos = new RegistrationCheckbox("I agree to the Terms of Agreement, Privacy Policy, and Code of Conduct.", contentView: tosTitleLayout)
            {
                IsVisible = !isProfile
            };
            #endregion

            progressLabel = new CustomLabel(UI.Styles.LabelSmall)
            {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            // Child order here is the order shown on screen. The button is wrapped with 100 units
            // of bottom padding.
            this.stack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 12,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    preferredHoursPicker,
                    preferredTravelPicker,
                    appReferralPicker,
                    experiencePicker,
                    checkboxOwnCar,
                    checkboxSaturdays,
                    checkboxSundays,
                    checkboxRecurring,
                    checkboxEighteen,
                    checkboxTos,
                    progressLabel,
                    new ContentView {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 10, 0, 100),
                        Content = nextButton
                    }
                }
            };
            view = stack;

            // Checkboxes are listed by their inner control and pickers by their wrapper, since Set
            // assigns BindingContext to exactly these objects.
            registrationViews = new List<View>
            {
                checkboxOwnCar.checkbox,
                preferredTravelPicker,
                checkboxSaturdays.checkbox,
                checkboxSundays.checkbox,
                checkboxRecurring.checkbox,
                preferredHoursPicker,
                experiencePicker,
                appReferralPicker
            };

            // Prevent weird UX issues where the user first sees "New" as the default option and thinks that their last flow was not saved
            if (!isProfile)
            {
                // No model is bound yet, so index 0 shows until Set supplies a model whose bound
                // value replaces it.
                experiencePicker.picker.SelectedIndex = 0;
            }

            // This fires on every construction, in profile mode as well as during registration.
            TrackingHelper.TrackEvent("Registration", title, "Shown");
        }
        /// <summary>
        /// The caller's instance is kept as originalModel and the controls edit only a copy, so
        /// IsProfileChange can compare the two later. A null model leaves changeModel null. The
        /// completed task lets callers await Set even though the work is synchronous.
        /// </summary>
        public override Task Set(UserModel model)
        {
            // makes it so that we know the big changes and the small changes of the user model
            originalModel = model;
            changeModel = (UserModel)model?.Copy();

            // iterate through each dynamically created registration view, and set the binding context of the picker to the new user
            foreach (View registrationView in registrationViews.AsNotNull())
            {
                // Assigning BindingContext to a picker wrapper also reaches the inner picker,
                // which carries the SelectedIndex binding.
                registrationView.BindingContext = changeModel;
            }

            return Task.FromResult(true);
        }
        /// <summary>
        /// Every path re-enables the controls before returning. The offline case does this itself,
        /// and all other paths reach the final two lines.
        /// </summary>
        async Task Next()
        {
            // List order decides which failure is reported. If the referral index is 0 and the age
            // box is unchecked, FirstOrDefault returns the referral picker and only its alert
            // appears.
            List<IValidation> validations = new List<IValidation> { appReferralPicker, checkboxTos, checkboxEighteen };
            // Disabling the controls first keeps edits and repeated taps out while the alerts and
            // network calls are awaited.
            Toggle(false);

            // check all of the controls for validation and get the first one that is not valid
            IValidation failed = validations.FirstOrDefault(x => !x.IsValid());

            // alert the user of the error
            if (checkboxTos != null && checkboxTos.IsVisible && !checkboxTos.isChecked)
            {
                // This check runs before the validation result is used, so an unchecked visible
                // terms box is reported even when an earlier control also failed.
                await page.DisplayAlert("Terms & Conditions", "Please review our terms and indicate your approval in the checkbox provided.", "Okay");
            }
            else if (failed != null)
            {
                // Only the age box and the referral picker have their own messages; any other
                // failure shows no alert.
                if (failed == checkboxEighteen)
                {
                    await page.DisplayAlert("Age Requirement", "You must be 18 years or older to use this application.", "Okay");
                }
                else if (failed == appReferralPicker)
                {
                    await page.DisplayAlert("How Did You Hear About Us?", "Please select an option for How did you hear about about us?", "Okay");
                }
            }
            else
            {
                // Profile mode needs both models. If Set was given null, nothing is saved and the
                // method falls through to re-enable the controls.
                if (isProfile && changeModel != null && originalModel != null)
                {
                    // update the profile
                    if (originalModel.IsProfileChange(changeModel))
                    {
                        // check to make sure we have internet
                        if (!await UI.ConnectedMsg(page))
                        {
                            // Offline: hide the status text, restore the controls and leave
                            // without saving, so the edits remain on the copy.
                            progressLabel.IsVisible = false;
                            Toggle(true);
                            return;
                        }

                        // update text
                        progressLabel.Text = "Saving info...";
                        // The text stays visible until the final lines hide it after the request
                        // and alerts finish.
                        progressLabel.IsVisible = true;

                        // posts to the profile to update it, even though it's not in the flow
                        UserModel newUser = await API.RequestUserUpdate(changeModel);

                        // check that the user got updated
                        if (newUser != null && newUser.last_profile_update != default(DateTime)
                    && (newUser.last_profile_update != changeModel.last_profile_update))
                        {
                            // Success requires a returned user whose last_profile_update is set
                            // and differs from the copy's value. If the copy holds T1 and the
                            // server returns T2, the save succeeded; if it returns T1 or the
                            // default, the error alert below appears.
                            await page.DisplayAlert("Information Updated", null, "Okay");

                            if (callback != null)
                            {
                                // The callback gets the user returned by the server, not the local
                                // copy.
                                callback.SetModel(newUser);
                            }

                            // send information back to the ProfilePage
                            StepFinished(false);
                        }
                        else
                        {
                            // The step does not finish, so the user can retry with the edits still
                            // in place.
                            await page.DisplayAlert("Error during update", "Please try again later", "Okay");
                        }
                    }
                    else
                    {
                        // With no differences, no request is sent; the user is told so and the
                        // step finishes anyway.
                        progressLabel.IsVisible = true;
                        await page.DisplayAlert("Profile Update", "No changes have been made", "Okay");
                        StepFinished(false);
                    }
                }

                // Registration mode ignores the profile branch above and never sends a profile
                // update.
                if (!isProfile)
                {
                    // The step finishes only when the inherited RegisterUser reports success;
                    // otherwise it stays open with the controls re-enabled.
                    if (shouldRegister)
                    {
                        // register the user and if it gets successfully registered then StepFinished
                        bool hasRegistered = await RegisterUser();

                        if (hasRegistered)
                        {
                            StepFinished(true);
                        }
                    }
                    else
                    {
                        if (callback != null)
                        {
                            // Without registration, the edited copy itself is handed to the
                            // callback.
                            callback.SetModel(changeModel);
                        }

                        StepFinished(true);
                    }
                }
            }
            // Hides the status text that the save path showed and re-enables the controls after
            // every branch that did not return early.
            progressLabel.IsVisible = false;
            Toggle(true);
        }
        /// <summary>
        /// Sets IsEnabled on a fixed set of controls, reaching the checkboxes through their inner
        /// control.
        /// </summary>
        void Toggle(bool isEnabled)
        {
            // The list is rebuilt on each call, so it always names the current field instances.
            foreach (View item in new List<View> { nextButton, preferredTravelPicker, preferredHoursPicker, checkboxSaturdays.checkbox, checkboxSundays.checkbox, checkboxRecurring.checkbox, checkboxOwnCar.checkbox, checkboxTos.checkbox, checkboxEighteen.checkbox, experiencePicker })
            {
                item.IsEnabled = isEnabled;
            }
        }
    }
}
