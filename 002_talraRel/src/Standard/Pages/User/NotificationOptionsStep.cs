/*
 * Builds the notification settings step for the profile or registration flow. It shows a picker
 * and opt-out/notify checkboxes bound by property name to an edited copy of the user model,
 * read-only phone and shortcode status rows, and a dismissable banner warning that push
 * notifications are off. Set must run before the controls show data: it copies the incoming model
 * into changeModel, makes it the binding context of each view in registrationViews, then checks
 * push status. Next then saves the copy to the server in profile mode, or registers the user, or
 * hands the copy to the callback, while Toggle locks the editable inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public class NotificationOptionsStep : ProfileStep
    {
        RegistrationPicker preferredContactMethodPicker;

        RegistrationCheckbox textDisableCheckbox;
        RegistrationCheckbox promoPushesOptOutCheckbox;
        RegistrationCheckbox demoOptOutCheckbox;
        RegistrationCheckbox resetOptOutCheckbox;
        RegistrationCheckbox optOutCheckbox;
        RegistrationCheckbox notifyReferralCheckbox;
        RegistrationCheckbox notifyResponseApprovalCheckbox;

        CustomButton nextButton;

        CustomLabel progressLabel;

        StackLayout stack;

        /// <summary>
        /// Views that receive changeModel as their BindingContext in Set; the bindings created in
        /// the constructor have no source until then. The read-only status checkboxes and the
        /// resend button are included so their is_phone_confirmed and no_shortcode bindings also
        /// resolve.
        /// </summary>
        List<View> registrationViews;
        /// <summary>
        /// Static, so the last reported push state is shared by every instance of this step for the
        /// life of the process. It starts null, so the first check always logs, and later checks
        /// log only when the state flips.
        /// </summary>
        static bool ? LAST_PUSH_CHECK;
        /// <summary>
        /// Cleared by tapping the banner's close icon; once false, CheckPushAvailability keeps the
        /// banner hidden for this instance even while push stays off.
        /// </summary>
        bool showPushWarning = true;
        StackLayout pushLayout;
        /// <summary>
        /// Resolved once when the step is built and may be null, so each use goes through ?.
        /// </summary>
        IToastNotificator notificator = DependencyService.Get<IToastNotificator> ();

        public NotificationOptionsStep (bool isProfile, bool shouldRegister = false) : base (isProfile, shouldRegister)
        {
            title = "Notification Settings";
            accent = "These settings will help us determine when and how to send you notifications.";

            // The picker lists each choice's label in order, so its selected index lines up with
            // preferred_contact_method_index on the bound model.
            preferredContactMethodPicker = new RegistrationPicker ("I prefer to be contacted via...", UserModel.preferred_contact_method_choices.Select (x => x.label).ToList ());
            preferredContactMethodPicker.picker.SetBinding (Picker.SelectedIndexProperty, "preferred_contact_method_index");

            textDisableCheckbox = new RegistrationCheckbox ("Don't text me");
            textDisableCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "do_not_text");

            promoPushesOptOutCheckbox = new RegistrationCheckbox ("Opt out of new project pushes");
            promoPushesOptOutCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "OptedOutOfPromoPushes");

            demoOptOutCheckbox = new RegistrationCheckbox ("Opt out of demo communication");
            demoOptOutCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "OptedOutOfDemo");

            resetOptOutCheckbox = new RegistrationCheckbox ("Opt out of reset communication");
            resetOptOutCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "OptedOutOfReset");

            optOutCheckbox = new RegistrationCheckbox ("Opt out of all communication");
            optOutCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "OptedOut");

            notifyReferralCheckbox = new RegistrationCheckbox ("Notify me of referral updates");
            notifyReferralCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "NotifyReferral");

            notifyResponseApprovalCheckbox = new RegistrationCheckbox ("Notify me when responses are approved");
            notifyResponseApprovalCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "NotifyResponseApproval");

            // Hidden until Next shows a save message; Next hides it again before it returns.
            progressLabel = new CustomLabel (UI.Styles.LabelSmall) {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            // In profile mode the button reads Update and saves to the server; otherwise it
            // advances the flow.
            nextButton = new CustomButton () {
                Text = isProfile ? "Update" : "Next",
                StyleId = "LandingPage.NotificationOptionsNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command (async () => {
                    await Next ();
                })
            };

            CustomLabel infoLabel = new CustomLabel (UI.Styles.LabelSmall) {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "Regardless of your notification settings below, we may still contact you directly through text, email, phone calls, or push notifications for support or project related updates. If you need support, please send a message from the Messages page with the category of 'App Issues/Feedback' or send an email to support@helpdesk.example."
            };

            CustomButton infoButton = new CustomButton () {
                Text = "Tap For More Information",
                Style = UI.Styles.ButtonRegistration,
                Command = new CustomCommand (async obj => {
                    // page is read when the button is tapped, not when it is built; awaiting the
                    // popup's Task makes the command end only after the popup closes.
                    SettingsInfoPopup settingsPopup = new SettingsInfoPopup (page);
                    page.ShowPopup (settingsPopup);
                    await settingsPopup.Task;
                })
            };

            // Dismisses the banner; setting the flag stops CheckPushAvailability from showing it
            // again later.
            TapGestureRecognizer clearTap = new TapGestureRecognizer () {
                Command = new Command (() => {
                    showPushWarning = false;
                    if (pushLayout != null) {
                        pushLayout.IsVisible = false;
                    }
                })
            };

            Image clear = new Image () {
                WidthRequest = 14,
                HeightRequest = 14,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromFile ("ic_clear_black_36dp.png")
            };
            clear.GestureRecognizers.Add (clearTap);

            FormattedString warningString = new FormattedString ();
            warningString.Spans.Add (new Span () {
                Text = "It doesn't appear that you have push notifications enabled. This will restrict your ability to communicate with us. ",
                FontFamily = UI.FontRegular,
                FontSize = 12
            });
            warningString.Spans.Add (new Span () {
                Text = "Tap here to enable now.",
                FontAttributes = FontAttributes.Bold,
                FontFamily = UI.FontRegularBold,
                FontSize = 12
            });

            //Notification warning
            pushLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness (14, 10),
                Spacing = 4,
                IsVisible = false,
                BackgroundColor = UI.OffYellow,
                Children = {
                    new StackLayout {
                        Spacing = 0,
                        Padding = 0,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            new CustomLabel (NamedSize.Small){ HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.End, TextColor = UI.MessageTextGrey, FontFamily = UI.FontCondensedBold, FontAttributes = FontAttributes.Bold, FontSize = 16, Text = "Warning: Push notifications are disabled."},
                            clear
                        }
                    },
                    new CustomLabel (NamedSize.Medium){ HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, TextColor = UI.MessageTextGrey, FontSize = 12, FormattedText = warningString },
                }
            };
            // Tapping anywhere on the banner opens the device's notification settings; if
            // App.DeviceInfo is null nothing happens.
            TapGestureRecognizer pushTap = new TapGestureRecognizer () {
                Command = new Command (() => {
                    App.DeviceInfo?.LaunchApplicationSettings (SettingsPageType.NOTIFICATIONS);
                })
            };
            pushLayout.GestureRecognizers.Add (pushTap);

            // A horizontal divider shown only in profile mode, separating the editable settings
            // from the status rows below.
            ContentView phoneConfirmationInfo = new ContentView () {
                Padding = new Thickness (30, 0),
                IsVisible = isProfile,
                Content = new BoxView () {
                    Style = UI.Styles.BorderLightH
                }
            };

            CustomLabel cutomLabelPageInfo = new CustomLabel (UI.Styles.LabelMedium) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = UI.LightBlack,
                Text = "Misc. Notification Info"
            };

            Grid phoneInfoTitle = new Grid {
                VerticalOptions = LayoutOptions.Center,
                ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
            };
            phoneInfoTitle.Children.Add (new CustomLabel (UI.Styles.LabelMedium) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = UI.LightBlack,
                Text = "Phone number confirmed"
            });
            // The help icon sits in the auto-width second column so the label fills the rest; a
            // tap anywhere on the grid shows the explanation.
            phoneInfoTitle.Children.Add (new Image () { Source = ImageSource.FromFile (App.IsIos ? "help.png" : "help_black.png"), HorizontalOptions = LayoutOptions.End }, 1, 0);
            phoneInfoTitle.GestureRecognizers.Add (new TapGestureRecognizer {
                Command = new CustomCommand (async (obj) => {
                    // Guarded because page may not be set yet when the row is tapped.
                    if (page != null) await page.DisplayAlert ("Phone Confirmed", "If this is checked, you have confirmed your phone number with us. You should have received a text message asking for phone confirmation when you registered and / or updated your phone number from your profile.", "Ok");
                })
            });

            // Shown only in profile mode and disabled, so it reports the model's
            // is_phone_confirmed value without letting the user change it.
            RegistrationCheckbox phoneConfirmationInfoCheckbox = new RegistrationCheckbox ("Phone number confirmed", contentView: phoneInfoTitle) {
                IsVisible = isProfile
            };
            phoneConfirmationInfoCheckbox.checkbox.IsEnabled = false;
            phoneConfirmationInfoCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "is_phone_confirmed");

            CustomButton resendPhoneConfirmationButton = new CustomButton () {
                Text = "Resend Phone Confirmation",
                Style = UI.Styles.ButtonRegistration,
                Command = new Command (async () => {
                    // A null or empty result means success; any other string is shown as the error
                    // text in a warning toast.
                    var result = await App.Api.ResendPhoneConfirmation ();
                    if (string.IsNullOrEmpty (result)) {
                        notificator?.Notify (ToastNotificationType.Success, "Confirmation Sent", "We have resent a phone confirmation SMS to your phone number. Please tap the link in that message to confirm your phone number.", TimeSpan.FromSeconds (6));
                    } else {
                        notificator?.Notify (ToastNotificationType.Warning, "Error", result, TimeSpan.FromSeconds (6));
                    }
                })
            };
            // The inverse converter shows the button only while the phone is unconfirmed:
            // is_phone_confirmed false shows it, true hides it.
            resendPhoneConfirmationButton.SetBinding (IsVisibleProperty, "is_phone_confirmed", BindingMode.Default, new InverseBoolConverter ());

            Grid noShortcodeTitle = new Grid {
                VerticalOptions = LayoutOptions.Center,
                ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
            };
            noShortcodeTitle.Children.Add (new CustomLabel (UI.Styles.LabelMedium) {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = UI.LightBlack,
                Text = "Shortcode messages disabled"
            });
            noShortcodeTitle.Children.Add (new Image () { Source = ImageSource.FromFile (App.IsIos ? "help.png" : "help_black.png"), HorizontalOptions = LayoutOptions.End }, 1, 0);
            noShortcodeTitle.GestureRecognizers.Add (new TapGestureRecognizer {
                Command = new CustomCommand (async (obj) => {
                    if (page != null) await page.DisplayAlert ("No Shortcode", "If this is checked, we have determined that your phone or service plan does not support SMS shortcodes and we will attempt to message you from a regular phone number instead. While this should not cause any issues, please contact support if you are not receiving text messages from us that are shown on the \"Messages\" page in the app.", "Ok");
                })
            });
            RegistrationCheckbox shortcodeDisabledInfoCheckbox = new RegistrationCheckbox ("Shortcode messages disabled", contentView: noShortcodeTitle) {
                IsVisible = isProfile
            };
            // Read-only like the phone row; it only displays no_shortcode from the model.
            shortcodeDisabledInfoCheckbox.checkbox.IsEnabled = false;
            shortcodeDisabledInfoCheckbox.checkbox.SetBinding (CustomCheckbox.CheckedProperty, "no_shortcode");

            stack = new StackLayout {
                Padding = new Thickness (0, 0, 0, 0),
                Spacing = 12,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    infoLabel,
                    pushLayout,
                    preferredContactMethodPicker,
                    promoPushesOptOutCheckbox,
                    demoOptOutCheckbox,
                    resetOptOutCheckbox,
                    optOutCheckbox,
                    notifyReferralCheckbox,
                    notifyResponseApprovalCheckbox,
                    textDisableCheckbox,
                    infoButton,
                    phoneConfirmationInfo,
                    cutomLabelPageInfo,
                    phoneConfirmationInfoCheckbox,
                    resendPhoneConfirmationButton,
                    shortcodeDisabledInfoCheckbox,
                    progressLabel,
                    new ContentView {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness (0, 10, 0, 100),
                        Content = nextButton
                    }
                }
            };
            // The order of the stack's Children is the on-screen order.
            view = stack;

            // Only controls whose bindings need changeModel; layout containers, plain labels and
            // the info button are left out.
            registrationViews = new List<View> {
                preferredContactMethodPicker,
                textDisableCheckbox.checkbox,
                promoPushesOptOutCheckbox.checkbox,
                demoOptOutCheckbox.checkbox,
                resetOptOutCheckbox.checkbox,
                optOutCheckbox.checkbox,
                notifyReferralCheckbox.checkbox,
                notifyResponseApprovalCheckbox.checkbox,
                phoneConfirmationInfoCheckbox.checkbox,
                resendPhoneConfirmationButton,
                shortcodeDisabledInfoCheckbox.checkbox
            };
        }

        /// <summary>
        /// Keeps the passed model as originalModel for change detection and binds the controls to
        /// the result of model.Copy(), so Next compares the original against the edited object. A
        /// null model leaves changeModel null and the controls with nothing to bind to.
        /// </summary>
        public override async Task Set (UserModel model)
        {
            originalModel = model;
            changeModel = (UserModel)model?.Copy ();
            // Every view gets the same changeModel instance, so all edits land on one object.
            foreach (var view in registrationViews.AsNotNull ()) {
                view.BindingContext = changeModel;
            }
            // Runs on each Set, so the banner reflects the push state at the time of every call.
            await CheckPushAvailability ();
        }

        /// <summary>
        /// Disables inputs, then takes either the profile path or the registration path. At the end
        /// it always hides the progress label and re-enables inputs, including after StepFinished
        /// or a failed save.
        /// </summary>
        async Task Next ()
        {
            Toggle (false);

            if (isProfile) {
                // In profile mode, if either model is null nothing is saved or finished; control
                // falls through to re-enable the inputs.
                if (changeModel != null && originalModel != null) {
                    if (originalModel.IsProfileChange (changeModel)) {
                        // Without a connection the save is abandoned and the inputs re-enabled
                        // before any request is made.
                        if (!await UI.ConnectedMsg (page)) {
                            progressLabel.IsVisible = false;
                            Toggle (true);
                            return;
                        }
                        progressLabel.Text = "Saving info...";
                        progressLabel.IsVisible = true;

                        UserModel newUser = await API.RequestUserUpdate (changeModel, false, false);
                        // Success is judged by the returned timestamp, which must be set and
                        // differ from the one sent. For example, if changeModel carries T and the
                        // server returns T again, or DateTime's default, that counts as a failure;
                        // a different value counts as saved.
                        if (newUser != null && newUser.last_profile_update != default (DateTime) && newUser.last_profile_update != changeModel.last_profile_update) {
                            await page.DisplayAlert ("Information Updated", null, "Okay");
                            // Passes the server's returned user, not changeModel, so the callback
                            // receives the saved values.
                            callback?.SetModel (newUser);
                            StepFinished (true);
                        } else {
                            // On failure the step stays open with the edits still bound, so Update
                            // can be tapped again.
                            await page.DisplayAlert ("Error during update", "Please try again later", "Okay");
                        }
                    } else {
                        // Shows the label with whatever text it last had; it is hidden again at
                        // the end of Next.
                        progressLabel.IsVisible = true;
                        await page.DisplayAlert ("Profile Update", "No changes have been made", "Okay");
                        StepFinished (true);
                    }
                }
            }

            // With shouldRegister the step finishes only if RegisterUser reports success;
            // otherwise the edited copy goes straight to the callback.
            if (!isProfile) {
                if (shouldRegister) {
                    if (await RegisterUser ()) {
                        StepFinished (true);
                    }
                } else {
                    callback?.SetModel (changeModel);
                    StepFinished (true);
                }
            }
            progressLabel.IsVisible = false;

            Toggle (true);
        }

        /// <summary>
        /// Covers only the editable controls and the Next button. The status checkboxes and the
        /// resend button are left out, so Toggle(true) never enables the status checkboxes that the
        /// constructor disabled.
        /// </summary>
        void Toggle (bool isEnabled)
        {
            foreach (var view in new List<View> () {
                nextButton,
                preferredContactMethodPicker as View,
                textDisableCheckbox.checkbox,
                notifyReferralCheckbox.checkbox,
                promoPushesOptOutCheckbox.checkbox,
                demoOptOutCheckbox.checkbox,
                resetOptOutCheckbox.checkbox,
                optOutCheckbox.checkbox,
                notifyResponseApprovalCheckbox.checkbox
            }) {
                view.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// When App.DeviceInfo is null, both the banner and the logged state stay as they are.
        /// </summary>
        async Task CheckPushAvailability ()
        {
            if (App.DeviceInfo != null) {
                var isPushEnabled = await App.DeviceInfo.IsPushEnabled();
                if (pushLayout != null) {
                    // The banner shows only when push is off and it has not been dismissed; push
                    // on or a dismissal hides it.
                    pushLayout.IsVisible = !isPushEnabled && showPushWarning;
                }
                // A bool compared with a null nullable is unequal, so the first call logs. After
                // that, only a change from the stored state logs, and the static is updated only
                // after the log call returns.
                if (isPushEnabled != LAST_PUSH_CHECK) {
                    await App.Api.LogStateChange (isPushEnabled ? UserStateEnum.push_enabled : UserStateEnum.push_disabled);
                    LAST_PUSH_CHECK = isPushEnabled;
                }
            }
        }
    }
}
