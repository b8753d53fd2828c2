/*
 * Adds an onboarding step with one checkbox asking to be contacted by an onboarding specialist.
 * When Next runs with the box checked, a request is sent before the step continues. Set ignores
 * the model, so this step binds nothing and passes on whatever changeModel it already holds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel.Standard.Pages.User
{
    public class OnboardingOptionsStep : ProfileStep
    {
        RegistrationCheckbox checkboxOnboarding;

        CustomButton nextButton;

        public OnboardingOptionsStep (bool isProfile, bool shouldRegister = false) : base (isProfile, shouldRegister)
        {
            title = "Onboarding";
            accent = "These settings will tell us if you need an onboarding specialist.";

            checkboxOnboarding = new RegistrationCheckbox ("I would like to be contacted by an onboarding specialist.");

            nextButton = new CustomButton () {
                Text = isProfile ? "Update" : "Next",
                StyleId = "LandingPage.SchedulingNext",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = true,
                Command = new Command (async () => {
                    await Next ();
                })
            };

            var stack = new StackLayout {
                Padding = new Thickness (0, 0, 0, 0),
                Spacing = 12,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    checkboxOnboarding,
                    new ContentView {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness (0, 10, 0, 100),
                        Content = nextButton
                    }
                }
            };
            view = stack;
            // The shown event is recorded at construction time, once per instance.
            TrackingHelper.TrackEvent ("Registration", title, "Shown");
        }

        async Task Next ()
        {
            Toggle (false);
            // The request is sent only for a visible, checked box; its result is not inspected, so
            // the step continues either way.
            if (checkboxOnboarding != null && checkboxOnboarding.IsVisible && checkboxOnboarding.isChecked) {
                await App.Api.OnboardingRequest ();
            }

            // In profile mode nothing further happens and the step is not finished; only the
            // inputs are re-enabled.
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
            Toggle (true);
        }

        /// <summary>
        /// Ignores the model and completes at once, so nothing here sets changeModel.
        /// </summary>
        public override Task Set (UserModel model)
        {
            return Task.FromResult (true);
        }

        /// <summary>
        /// Disables the whole checkbox row and the button while Next runs, then re-enables them
        /// afterwards.
        /// </summary>
        void Toggle (bool isEnabled)
        {
            var views = new List<View> ();
            views.Add (checkboxOnboarding);
            views.Add (nextButton);

            foreach (var view in views) {
                view.IsEnabled = isEnabled;
            }
        }
    }
}
