/*
 * Runs an ordered list of profile steps inside one page. The constructor points each step back to
 * this page, builds a header of progress markers and labels above a container that holds the
 * active step's view, and subscribes to each step's OnStepFinished. On first appearance NextStep
 * picks the starting step. After that, each finished step either moves forward through NextStep or
 * ends the flow through Close, which pops the modal page. SetStep is the one place that changes
 * the visible step: it records the time spent on the outgoing step, refreshes the labels and
 * markers, and passes the shared registration model to the new step.
 */
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using talraRel.Standard.Pages.User;

namespace talraRel
{
    public class LandingPage : CustomPage, IRegisterStepCallback
    {
        IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
        ContentView container;
        /// <summary>
        /// Step order drives all navigation: positions are looked up with IndexOf, so a step's
        /// index here is also its marker's index.
        /// </summary>
        List<ProfileStep> projectSteps = null;
        /// <summary>
        /// Stays null until the first SetStep; HasNextStep and HasPreviousStep treat null as
        /// meaning the flow has not started.
        /// </summary>
        ProfileStep currentStep = null;
        /// <summary>
        /// Left at default(DateTime) until the first SetStep, which TrackStep uses to skip
        /// reporting a duration that was never started.
        /// </summary>
        DateTime currentStepStart;
        UserModel registrationModel = null;
        UserModel changeModel = null;

        CustomLabel accentLabel;
        CustomLabel titleLabel;
        CustomLabel messageLabel;
        CustomLabel closeLabel;
        StackLayout progressLayout;
        /// <summary>
        /// Holds only the first marker; UpdateProgressMarker does nothing unless it is set and
        /// still present in progressMarkers.
        /// </summary>
        CustomButton progressMarker;
        StackLayout layout;
        List<CustomButton> progressMarkers = new List<CustomButton>();

        /// <summary>
        /// With CornerRadius set to half of this value (9) and WidthRequest set to 18, each marker
        /// is drawn as a circle.
        /// </summary>
        const int ProgressMarkerSize = 18;

        public LandingPage(List<ProfileStep> steps, UserModel model, ProfileStep startingStep = null, bool isProfile = false)
        {
            // The model is stored first so it is ready when the first step's Set receives it.
            SetModel(model);

            // Each step gets this page as both its callback and its host, so it can drive
            // navigation; the profile flag is passed through unchanged.
            foreach (var s in steps)
            {
                s.callback = this;
                s.page = this;
                s.isProfile = isProfile;
            }

            projectSteps = steps;
            Title = "Getting Started";

            // only use this if on ios
            if (App.IsIos)
            {
                BackgroundColor = UI.Highlight;
            }

            container = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(30, 10, 30, 10)
            };

            // Appearing can fire again when the page reappears, so isStarted limits the start to
            // the first appearance, at startingStep or at the first step.
            this.Appearing += async (sender, e) =>
            {
                if (!isStarted)
                {
                    isStarted = true;
                    await NextStep(startingStep);
                }
            };

            accentLabel = new CustomLabel(UI.Styles.LabelSmall) { TextColor = UI.PlaceholderGrey, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand };
            titleLabel = new CustomLabel(UI.Styles.LabelCondensedLarge) { TextColor = UI.Green, FontSize = 27, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand };

            // Creates one marker per step in list order, so marker i stands for step i; sizes and
            // colours are applied later by UpdateProgressMarker.
            for (int i = 0; i < projectSteps.Count; i++)
            {
                var marker = new CustomButton
                {
                    CornerRadius = ProgressMarkerSize / 2,
                    Padding = 2,
                    BackgroundColor = UI.Black,
                    TextColor = UI.White,
                    IsEnabled = true,
                    FontFamily = UI.FontRegularDemiBold,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = (App.IsAndroid ? 12 : 13),
                    VerticalOptions = LayoutOptions.Center,
                    InputTransparent = true
                };

                if (i == 0)
                {
                    progressMarker = marker;
                }

                progressMarkers.Add(marker);
            }

            // The progress row is hidden in profile mode, where steps are edited individually
            // rather than walked through.
            progressLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 3,
                Padding = 0,
                IsVisible = !isProfile,
            };

            foreach (var marker in progressMarkers)
            {
                progressLayout.Children.Add(marker);
            }

            var line = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 2,
                BackgroundColor = UI.Highlight
            };

            var topLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0, 20, 0, 15),
                Spacing = 5,
                WidthRequest = 235,
                Children =
                {
                    progressLayout,
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        Padding = 0,
                        Spacing = 5,
                        Children =
                        {
                            titleLabel,
                            line,
                            accentLabel,
                        }
                    },
                }
            };

            // SetStep switches this text to "Close" when the current step is the last one.
            closeLabel = new CustomLabel
            {
                Text = "Skip",

                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = UI.Green,
            };

            var closeWrapperRight = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(35, 20, 35, 0),
                Spacing = 4,
                Children =
                {
                    closeLabel,
                    new Image
                    {
                        Source = ImageSource.FromFile("disclosure.png"),
                        HeightRequest = 12,
                        WidthRequest = 12,
                        Aspect = Aspect.AspectFit,
                    }
                },
                GestureRecognizers =
                {
                    new TapGestureRecognizer()
                    {
                        // Skip records an analytics event and then ends the whole flow, not just
                        // the current step.
                        Command = new Command(async () =>
                        {
                            App.GAHelper?.TrackEvent("LandingPage", "Skip", null);
                            await Close();
                        })
                    }
                }
            };
            var closeWrapperLeft = new CustomLabel
            {
                Text = "< Back",

                Style = UI.Styles.LabelCondensedLarge,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = UI.Green,
            };
            // Shown only in profile mode; tapping it closes the page rather than calling
            // PreviousStep.
            var backNav = new ContentView
            {
                HorizontalOptions = LayoutOptions.End,
                Padding = new Thickness(30, 20, 30, 0),
                Content = closeWrapperLeft,
                IsVisible = isProfile,
                GestureRecognizers =
                {
                    new TapGestureRecognizer()
                    {
                        Command = new Command(async () =>
                        {
                            await Close();
                        })
                    }
                }
            };

            layout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    new StackLayout
                    {
                        Padding = 0,
                        Spacing= 0,
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        { 
                            backNav,
                        }
                    },
                    topLayout,
                    container,
                }
            };

            // The scroll view is the page content at first; SetStep detaches and reattaches it
            // depending on each step's disableScrollView.
            scrollView = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.OffWhite,
                Padding = 0,
                Content = layout,
            };
            Content = scrollView;
            foreach (var step in projectSteps)
            {
                // If a step finishes with shouldContinue false, or the last step finishes, the
                // page closes; otherwise the flow advances one step. Example: with 3 steps, when
                // step 2 (index 2) finishes with true, HasNextStep is false, so Close runs.
                step.OnStepFinished += async (bool shouldContinue) =>
                {
                    if (shouldContinue && HasNextStep())
                    {
                        await NextStep();
                    }
                    else
                    {
                        await Close();
                    }
                };
            }
        }

        public async Task NextStep(ProfileStep startingStep = null)
        {
            // Returns without effect when the flow is already at its last step or the list is
            // empty.
            if (!HasNextStep()) return;
            if (currentStep == null)
            {
                // IndexOf returns -1 when startingStep is null or not in the list, and either case
                // falls back to the first step.
                int startingIdx = startingStep == null ? -1 : projectSteps.IndexOf(startingStep);
                if (startingIdx < 0) startingIdx = 0;
                await SetStep(projectSteps[startingIdx]);
            }
            else
            {
                // For example, current at index 1 of 4 gives index 2; the HasNextStep guard above
                // keeps this below Count.
                int currentIndex = (projectSteps.IndexOf(currentStep) + 1);
                await SetStep(projectSteps[currentIndex]);
            }
        }

        public async Task PreviousStep()
        {
            if (!HasPreviousStep()) return;

            // HasPreviousStep guarantees the current index is at least 1, so this stays in range.
            await SetStep(projectSteps[projectSteps.IndexOf(currentStep) - 1]);
        }

        public bool HasNextStep()
        {
            if (currentStep == null)
            {
                // Before any step is shown, a next step exists only if the list has items.
                return projectSteps.HasItems();
            }
            return (projectSteps.IndexOf(currentStep) + 1) < projectSteps.Count;
        }

        public bool HasPreviousStep()
        {
            if (currentStep == null)
            {
                // Before the flow starts there is nothing to go back to.
                return false;
            }
            return (projectSteps.IndexOf(currentStep) - 1) >= 0;
        }

        public async Task SetStep(ProfileStep step)
        {
            // Swapping Content to the bare layout detaches the scroll view; a later step that
            // allows scrolling puts it back.
            if (step.disableScrollView)
            {
                scrollView.Content = null;
                Content = layout;
            }
            else if (Content != scrollView)
            {
                Content = scrollView;
                scrollView.Content = layout;
            }
            // Runs while currentStep still refers to the outgoing step, so the reported duration
            // belongs to the step being left.
            TrackStep();
            currentStep = step;
            currentStepStart = DateTime.UtcNow;
            accentLabel.Text = step.accent;
            titleLabel.Text = step.title;
            container.Content = step.view;

            // Evaluated after currentStep is updated, so the last step shows "Close" and every
            // earlier step shows "Skip".
            closeLabel.Text = HasNextStep() ? "Skip" : "Close";

            UpdateProgressMarker();
            // The step fills its view from the shared model before the scroll position is reset.
            await step.Set(registrationModel);

            // set scroll back to top
            if (!step.disableScrollView)
                await scrollView.ScrollToAsync(0, 0, false);
        }

        void TrackStep()
        {
            if (currentStep != null)
            {
                if (currentStepStart != default(DateTime))
                {
                    // Elapsed milliseconds are converted to int and reported under the step's
                    // runtime type name.
                    App.GAHelper?.TrackTiming("LandingPage", Convert.ToInt32((DateTime.UtcNow - currentStepStart).TotalMilliseconds), currentStep.GetType().Name, "Step Duration");
                }
            }
        }

        void UpdateProgressMarker()
        {
            // Returns early when the flow has not started or the markers have not been built.
            if (currentStep == null || projectSteps == null || progressLayout == null || progressMarker == null)
            {
                return;
            }

            int currentIndex = projectSteps.IndexOf(currentStep);
            int markerIndex = progressMarkers.IndexOf(progressMarker);

            if (currentIndex < 0 || currentIndex >= progressMarkers.Count || markerIndex < 0 || markerIndex >= progressMarkers.Count)
            {
                return;
            }

            for (int i = 0; i < progressMarkers.Count; i++)
            {
                // Markers are 18 wide; they are 12 tall on Android and 18 tall elsewhere.
                progressMarkers[i].HeightRequest = ProgressMarkerSize - (App.IsAndroid ? 6 : 0);
                progressMarkers[i].WidthRequest = ProgressMarkerSize;
                // Example with 3 steps and current index 1: the colours are EntryBorderGrey, Green
                // and PlaceholderGrey, for done, current and upcoming steps.
                progressMarkers[i].BackgroundColor = i == currentIndex ? UI.Green : i < currentIndex ? UI.EntryBorderGrey : UI.PlaceholderGrey;
            }
        }

        /// <summary>
        /// isStarted is set by the first Appearing; isFinished is set by the first Close.
        /// </summary>
        bool isStarted;
        bool isFinished;
        ScrollView scrollView;

        public async Task Close()
        {
            // Keeps Close to a single run, for example when Skip is tapped and a step's
            // OnStepFinished also closes, so the pop and the final timing happen once.
            if (isFinished)
            {
                return;
            }
            
            isFinished = true;
            // Reports the duration of the step shown at close time.
            TrackStep();

            try
            {
                // The page pops only when it is attached to a parent. A failed pop is logged as a
                // warning and swallowed, and isFinished stays true.
                if (Parent != null)
                    await Navigation.PopModalAsync(App.ShouldAnimate);
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }

        public void SetModel(UserModel registrationModel)
        {
            // The same model object is passed to each step's Set as the steps are shown.
            this.registrationModel = registrationModel;
        }
    }
}
