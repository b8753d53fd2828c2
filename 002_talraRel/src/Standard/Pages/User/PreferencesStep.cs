/*
 * Builds a preferences step for a registration or profile flow. The constructor lays out a header
 * and a banner button. Set loads the user's project preference list, from the model or the API,
 * and adds one picker per preference selector. Next turns the picker choices into preference
 * entries by matching each picker's label to a label in that list, then syncs them into the edited
 * copy of the user. In profile mode the copy is sent as a user update; in registration mode it is
 * either registered through the base class or passed to the callback. Set must run before Next,
 * because Next reads changeModel and the pickers that Set creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public class PreferencesStep : ProfileStep
    {
        StackLayout stack;

        /// <summary>
        /// Views whose BindingContext Set points at the edited copy; preferencesLayout is the only
        /// one.
        /// </summary>
        List<View> registrationViews;

        /// <summary>
        /// Holds the header label, and Set appends the pickers after it, so they appear below the
        /// header in PreferenceSelectors order.
        /// </summary>
        StackLayout preferencesLayout;
        /// <summary>
        /// Stays null until the first Set that has preferences, so IsPreferencesChanged and Toggle
        /// reach it only through null-tolerant calls.
        /// </summary>
        private List<RegistrationPicker> projectPreferencePickers;
        RegistrationCheckbox checkboxTos;

        CustomLabel progressLabel;

        CustomButton nextButton;

        /// <summary>
        /// Taken from the model or fetched in Set; PreferenceSelections uses it to map picker
        /// labels back to project types.
        /// </summary>
        ProjectPreferenceListModel projectPreferences;

        /// <summary>
        /// True once any picker's selector reports IsChanged; a null picker or selector counts as
        /// unchanged, and no pickers gives false.
        /// </summary>
        bool IsPreferencesChanged => projectPreferencePickers.AsNotNull().Any(x => x?.selector?.IsChanged == true);
        private List<ProjectPreferenceModel> PreferenceSelections
        {
            get
            {
                // Keys each entry with a non-empty project_type by its label, or by the ToProper
                // form of the type when the label is null or empty, and maps it to the type. Two
                // entries that give the same key make ToDictionary throw. A null
                // projectPreferences leaves projectTypes null.
                var projectTypes = projectPreferences?.preferences.AsNotNull().Where(x => !string.IsNullOrEmpty(x?.project_type)).ToDictionary(x => x.project_type_label.OnNullOrEmpty(x.project_type.ToProper()), x => x.project_type);
                // A missing or empty map logs a warning and yields an empty list, so
                // SyncPreferences receives no selections.
                if (!projectTypes.HasItems())
                {
                    TrackingHelper.TrackHandledException(new InvalidOperationException("Project preferences is null/empty."), TrackingHelper.ExceptionSeverity.WARNING);
                    return new List<ProjectPreferenceModel>();
                }

                // Keeps only pickers whose label is a key in the map and that have a selection.
                // For example, if "Mobile" maps to "mobile" and that picker's choice value is
                // "yes", the result is { project_type = "mobile", preference = "yes" }.
                return projectPreferencePickers.AsNotNull().Where(x => !string.IsNullOrEmpty(x?.selector?.label) && projectTypes.ContainsKey(x.selector.label) && x.selector.SelectedChoice != null).Select(x => new ProjectPreferenceModel { project_type = projectTypes[x.selector.label], preference = x.selector.SelectedChoice.value }).ToList();
            }
        }

        /// <summary>
        /// isProfile sets the button text ("Update" or "Next") and which save path Next takes.
        /// shouldRegister is stored by the base class and chooses registration in Next's
        /// non-profile path.
        /// </summary>
        public PreferencesStep(bool isProfile, bool shouldRegister = false)
            : base(isProfile, shouldRegister)
        {
            this.title = "Preferences";
            this.accent = "These settings will help us match you with future projects.";

            preferencesLayout = new StackLayout
            {
                Padding = new Thickness(0, 0),
                Spacing = 12,
                Children = {
                    new CustomLabel(UI.Styles.LabelMedium)
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        TextColor = UI.LightBlack,
                        Text = "I'm interested in..."
                    },
                },
            };

            this.progressLabel = new CustomLabel(UI.Styles.LabelSmall)
            {
                TextColor = UI.PlaceholderGrey,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };

            checkboxTos = new RegistrationCheckbox("I agree to the Terms of Agreement, Privacy Policy, and Code of Conduct.");

            var checkedOff = new CustomCheckbox { WidthRequest = 24, HeightRequest = 24, Checked = false };

            var termsAgree = new CustomLabel(UI.Styles.LabelMedium)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "I have read and agree to the...",
                FontSize = 14,
                TextColor = UI.LightBlack
            };

            var labelTerms = new CustomLabel(NamedSize.Medium)
            {
                FormattedText = new FormattedString { Spans = { new Span { Text = "Terms And Conditions,", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight } } },
                VerticalTextAlignment = TextAlignment.Center
            };
            // The tap opens a modal page through the page property, so page must be assigned
            // before the user taps.
            labelTerms.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () =>
            {
                await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://company.example/Home/MobileTandC", "Terms And Conditions")) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            }) });

            var labelPrivacy = new CustomLabel(NamedSize.Medium)
            {
                FormattedText = new FormattedString { Spans = { new Span { Text =" the ", FontSize = UI.FontSize.Small, ForegroundColor = UI.PlaceholderGrey}, new Span { Text = "Privacy Policy,", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight } } },
                VerticalTextAlignment = TextAlignment.Center
            };
            labelPrivacy.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () =>
            {
                await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://company.example/Home/Privacy", "Privacy Policy")) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            }) });

            var labelCodeOfConduct = new CustomLabel(NamedSize.Medium)
            {
                FormattedText = new FormattedString { Spans = { new Span { Text = "and the ", FontSize = UI.FontSize.Small, ForegroundColor = UI.PlaceholderGrey }, new Span { Text = "Code of Conduct", FontAttributes = FontAttributes.Bold, FontSize = UI.FontSize.Small, ForegroundColor = UI.Highlight } } },
                VerticalTextAlignment = TextAlignment.Center
            };
            labelCodeOfConduct.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () =>
            {
                await page.Navigation.PushModalAsync(new NavigationPage(new WebPage("https://support.company.example/hc/en-us/articles/115005317103-Code-of-Conduct", "Code of Conduct")) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            }) });

            var termLabels = new StackLayout
            {
                Padding = 0,
                Spacing = 3,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,

                Children = {
                    termsAgree,
                    new StackLayout {
                        Spacing = 0,
                        Padding = 0,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            labelTerms,
                            labelPrivacy
                        } },
                    labelCodeOfConduct,
                },
            };

            var termsLayout = new StackLayout
            {
                Padding = new Thickness(14, 5, 14, 2),
                Spacing = 8,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout{
                        Padding = 0,
                        Spacing = 8,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children = { checkedOff, termLabels } },
                    new ContentView { Padding = new Thickness(5, 2), HorizontalOptions = LayoutOptions.FillAndExpand, Content = new CustomLabel(UI.Styles.LabelSmall) { HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.Center, TextColor = UI.PlaceholderGrey, Text = "You may view this information at any time from the 'Help' page."} }
                }
            };

            // The command runs Next, and Next disables this button itself so repeated taps can't
            // start a second save.
            nextButton = new CustomButton
            {
                Text = isProfile ? "Update" : "Next",
                StyleId = "LandingPage.PreferencesNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command(async () => await Next())
            };

            var nextLabel = new CustomLabel(UI.Styles.LabelSmall);
            nextLabel.TextColor = UI.PlaceholderGrey;
            nextLabel.HorizontalTextAlignment = TextAlignment.Center;
            nextLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            var updateSpinner = new ActivityIndicator { IsRunning = true, Color = UI.Green, IsVisible = false };

            stack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children ={
                    preferencesLayout,
                    new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness( 0, 10, 0, 10), Content = nextButton },
                },
            };

            // Only stack, which holds the preferences and the button, becomes the step's displayed
            // view.
            view = stack;
            registrationViews = new List<View>{
                preferencesLayout,
            };


            // Logged when the step is built, not each time it is displayed.
            TrackingHelper.TrackEvent("Registration", title, "Shown");
        }

        public async override Task Set(UserModel model)
        {
            // A model that already carries a preference list skips the API call; a null model
            // always leads to a fetch.
            projectPreferences = model?.project_preference_list ?? await App.Api.GetProjectPreferences();

            if(projectPreferences != null && model != null)
            {
                // Stored back on the model so the copy taken next carries the list. A null model
                // is skipped.
                model.project_preference_list = projectPreferences;
            }
            
            // originalModel is kept unchanged for the IsProfileChange comparison, while bindings
            // edit the copy; both are null when the model is null.
            originalModel = model;
            changeModel = (UserModel)model?.Copy();

            // Pickers are built only on the first Set that has a non-null preferences list; later
            // calls reuse them, so the layout never gets a second set.
            if (!projectPreferencePickers.HasItems() && projectPreferences?.preferences != null)
            {
                projectPreferencePickers = new List<RegistrationPicker>();
                foreach(var preference in projectPreferences.PreferenceSelectors)
                {
                    var picker = new RegistrationPicker(preference);
                    projectPreferencePickers.Add(picker);
                    preferencesLayout.Children.Add(picker);
                }
            }
            
            // Rebinding on every Set points the views at the newest copy, not at a copy left from
            // an earlier call.
            foreach (var view in registrationViews.AsNotNull())
            {
                view.BindingContext = changeModel;
            }
        }

        async Task Next()
        {
            // The button and pickers are disabled for the whole save. The end of the method turns
            // them back on, and so does the offline early return.
            nextButton.IsEnabled = false;

            var validations = new List<IValidation>();
            Toggle(false);

            // If any validation fails, both save paths are skipped and the method only turns the
            // controls back on.
            if (validations.FirstOrDefault(x => !x.IsValid()) == null)
            {
                if (isProfile && changeModel != null && originalModel != null)
                {
                    // Sends an update only when profile fields differ from the original or a
                    // picker changed; otherwise it reports that nothing changed.
                    if (originalModel.IsProfileChange(changeModel) || IsPreferencesChanged)
                    {
                        // When there is no connection, the controls are restored and the method
                        // returns before anything is sent.
                        if (!await UI.ConnectedMsg(this.page))
                        {
                            nextButton.IsEnabled = true;
                            this.progressLabel.IsVisible = false;
                            Toggle(true);
                            return;
                        }

                        this.progressLabel.Text = "Saving info...";
                        this.progressLabel.IsVisible = true;

                        // Selections are written into the copy before sending so the update
                        // carries them; a copy without a preference list sends none.
                        if (changeModel.project_preference_list != null)
                        {
                            changeModel.project_preference_list.SyncPreferences(PreferenceSelections);
                        }

                        var newUser = await API.RequestUserUpdate(changeModel);

                        // Success means the server returned a user whose last_profile_update is
                        // set and differs from the copy's; getting back the same timestamp counts
                        // as a failure.
                        if (newUser != null && newUser.last_profile_update != default(DateTime) && newUser.last_profile_update != changeModel.last_profile_update)
                        {
                            await page.DisplayAlert("Information Updated", null, "Okay");
                            if (this.callback != null)
                                this.callback.SetModel(newUser);
                            // false reports the step as done without asking the host to move to a
                            // further step.
                            StepFinished(false);
                        }
                        else
                        {
                            await page.DisplayAlert("Error during update", "Please try again later", "Okay");
                        }
                    }
                    else
                    {
                        this.progressLabel.IsVisible = true;
                        await page.DisplayAlert("Profile Update", "No changes have been made", "Okay");
                        StepFinished(false);
                    }
                }

                // The registration path, separate from the profile block above; it reads
                // changeModel without a null check, so Set must have received a non-null model.
                if (!isProfile)
                {
                    if (changeModel.project_preference_list != null)
                    {
                        changeModel.project_preference_list.SyncPreferences(PreferenceSelections);
                    }

                    if (this.shouldRegister)
                    {
                        // The step finishes only on success; on failure RegisterUser has already
                        // shown an alert, and the controls are restored below.
                        if (await RegisterUser())
                        {
                            StepFinished(true);
                        }
                    }
                    else
                    {
                        // Without registration, the edited copy goes to the callback and the
                        // series continues.
                        if (this.callback != null)
                            this.callback.SetModel(changeModel);
                        StepFinished(true);
                    }
                }
            }
            // Runs after every path except the offline return, including after StepFinished has
            // fired.
            nextButton.IsEnabled = true;
            this.progressLabel.IsVisible = false;
            Toggle(true);
        }

        /// <summary>
        /// Turns each picker's inner view on or off; before any pickers exist, the null list makes
        /// this do nothing.
        /// </summary>
        private void Toggle(bool isEnabled)
        {
            var toggleViews = projectPreferencePickers?.Select(x => x.picker).Concat(new List<View>());
            foreach (var view in toggleViews.AsNotNull())
            {
                view.IsEnabled = isEnabled;
            }
        }
    }
}
