/*
 * Shows one survey as a Xamarin.Forms page: a list whose header holds the survey's details and
 * whose rows are the survey's places. The constructor builds every header section once, with each
 * section's visibility fixed from survey fields, and wires taps to the description, attachments,
 * example-response and map pages. Each time the page appears, SetPlaces rebuilds the rows, a
 * first-time notice popup may be shown, and StartTimer runs a one-second tick that calls
 * UpdateTime on every PlaceCell recorded in placeCells. Row taps go to OnInfoTapped or
 * OnActionTapped, which disable the list while their awaited work runs and rebuild the rows when
 * that work returns true. The activeTimer and waitingForTimer flags are shared between StartTimer,
 * StopTimer and the tick callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Helpers;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class SurveyPage : CustomPage
    {
        /// <summary>
        /// Rebuilds the navigation so a new SurveyPage sits directly above the root, and can then
        /// open the example responses on top of it.
        /// </summary>
        public static async Task RestorePage(SurveyModel survey, bool openExampleResponses = false)
        {
            // On non-Android platforms the existing Detail stack is popped to its root; on Android
            // the Detail is replaced by a new NavigationPage starting at HomePage.
            if (!App.IsAndroid)
                await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
            else
                App.RootPage.Detail = new NavigationPage(new HomePage());

            // showStores is passed as false, so the description header gets no tap-to-show or
            // tap-to-hide hint texts.
            var surveyPage = new SurveyPage(survey, false, openExampleResponses);
            await App.RootPage.Detail.Navigation.PushAsync(surveyPage, App.ShouldAnimate);

            // The example responses are pushed only after the survey page is on the stack, so
            // going back from them lands on the survey page.
            if (openExampleResponses)
            {
                await surveyPage.OpenExampleResponses();
                openExampleResponses = false;
            }
        }

        private CustomListView listView = new CustomListView(typeof(PlaceCell));
        private NotificationView updateProjectsView = new NotificationView { isCancelable = false };
        private SimpleTextView notificationNewAssignments = new SimpleTextView { Text = "Warning: Project not up to date", SubText = "Tap now to refresh" };

        /// <summary>
        /// Holds every cell the item template has created since the last SetPlaces call; the timer
        /// tick updates these cells, and SetPlaces unsubscribes and clears them.
        /// </summary>
        private List<PlaceCell> placeCells = new List<PlaceCell>();

        private SurveyModel survey;
        /// <summary>
        /// The tick callback returns this flag, so setting it to false makes Device.StartTimer stop
        /// at the next tick.
        /// </summary>
        private bool activeTimer;
        /// <summary>
        /// Set when StartTimer is called while a timer is already active, and cleared by the next
        /// tick.
        /// </summary>
        private bool waitingForTimer;

        private bool showStores;

        public ToolbarItem chatIcon;

        public SurveyPage(SurveyModel survey, bool showStores = false, bool openExampleResponses = false)
        {
            this.showStores = showStores;

            Title = "Select Stores";

            this.survey = survey;

            var labelSurveyTitle = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = survey.title,
            };

            // The hint texts are empty unless showStores is true; the section is hidden when the
            // full description is null, empty or only whitespace.
            var descriptionQuestion = new _Question_readonly(survey != null ? survey.full_description : string.Empty, false, showStores ? "Tap to display description." : string.Empty, showStores ? "Tap to hide description." : string.Empty)
            {
                Padding = 0,
                IsVisible = !string.IsNullOrEmpty(survey.full_description?.Trim())
            };
            descriptionQuestion.webView.NativePaddingLeft = 0;
            descriptionQuestion.webView.NativePaddingRight = 40;

            var labelSurveyAccessTextOverride = new CustomLabel(UI.Styles.LabelProjectSubTitleB)
            {
                TextColor = UI.DarkGreen,
                Text = survey.access_text_override,
                IsVisible = !string.IsNullOrEmpty(survey.access_text_override)
            };

            var labelSurveyTimedAssignmentMessage = new CustomLabel(UI.Styles.LabelProjectSubTitleB)
            {
                TextColor = UI.DarkGreen,
                Text = survey.timed_assignment_message,
                IsVisible = !string.IsNullOrEmpty(survey.timed_assignment_message)
            };

            var selectStoresDivider = new CustomDivider("SELECT A STORE BELOW", false, true);
            // Three rows: payment, estimated time and minimum app version, each hidden when its
            // field is empty, zero or null; the outer stack is hidden only when all three are. The
            // "per store" suffix is hidden for hourly work with a rate: is_hourly true and
            // hourly_reward_cents 1500 hides it, while hourly_reward_cents 0 shows it even when
            // is_hourly is true.
            var stackExtraInfo = new StackLayout() { Padding = new Thickness(0, 10), Spacing = 0, Orientation = StackOrientation.Vertical, Children =
                {
                    new StackLayout(){
                    Spacing = 5, 
                    Orientation = StackOrientation.Horizontal,
                    Children = 
                    { 
                        new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "Payment:", FontSize = 16}, 
                        new CustomLabel(UI.Styles.LabelSurveyBlockB) { Text = survey.reward_string, FontSize = 16},
                        new CustomLabel(UI.Styles.LabelSurveyBlockC) { Text = string.IsNullOrEmpty(survey.reward_message_override) ? "per store" : survey.reward_message_override, FontSize = 16, IsVisible = (survey.hourly_reward_cents == 0 || !survey.is_hourly)}
                        },
                     HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = !string.IsNullOrEmpty(survey.reward_string)},
                    new StackLayout(){
                    Spacing = 5, 
                    Orientation = StackOrientation.Horizontal,
                    Children = { new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "Est. Time:", FontSize = 16}, new CustomLabel(UI.Styles.LabelSurveyBlockB) { Text = survey.survey_time_string, FontSize = 16}, new CustomLabel(UI.Styles.LabelSurveyBlockC){Text = "per store", FontSize = 16}},
                            HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = survey.survey_time > 0},
                    new StackLayout(){
                    Spacing = 5, 
                    Orientation = StackOrientation.Horizontal,
                    Children = { new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "Min. App Version:", FontSize = 16}, new CustomLabel(UI.Styles.LabelSurveyBlockB) { Text = "v" + (survey.minimum_supported_version?.ToString() ?? string.Empty), FontSize = 16}},
                            HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = survey.minimum_supported_version != null}
                }, IsVisible = !string.IsNullOrEmpty(survey.reward_string) || survey.survey_time > 0 || survey.minimum_supported_version != null};

            var visitTimeConstraintsTitle = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Visit Time Constraints",
            };

            var visitTimeConstraintText = new CustomLabel(NamedSize.Medium, default(Color))
            {
                FormattedText = survey.today_allowed_visit_times_string_formatted,
            };
            // Shown only when the survey has visit time constraints; tapping it opens the same
            // modal DescriptionPage as tapping the header.
            var visitTimeConstraintStack = new StackLayout
            {
                Padding = new Thickness(10),
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        Spacing = 0,
                        Children =
                        {
                            visitTimeConstraintsTitle,
                            visitTimeConstraintText
                        },
                    }
                },
                IsVisible = survey.visit_time_constraints.HasItems(),
            };
            visitTimeConstraintStack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () =>
            {
                await Navigation.PushModalAsync(new NavigationPage(new DescriptionPage(survey)) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            })});

            var attachmentsTitle = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Attachments",
            };

            var attachmentsText = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = "Tap here to view project attachments.",
            };
            // Visible only when FilteredAttachments(null) returns a non-null list with items; the
            // tap handler passes that same filtered list to AttachmentsPage.
            var attachmentstack = new StackLayout
            {
                Padding = new Thickness(10),
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Padding = new Thickness(0),
                        Children =
                        {
                            new StackLayout
                            {
                                Spacing = 0,
                                Children =
                                {
                                    attachmentsTitle,
                                    attachmentsText,
                                }
                            },
                            new Image
                            {
                                Source = ImageSource.FromFile("disclosure.png"),
                                HeightRequest = 20,
                                WidthRequest = 20,
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                            }
                        },
                    }
                },
                IsVisible = survey.FilteredAttachments(null) != null && survey.FilteredAttachments(null).HasItems(),
            };
            attachmentstack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
            {
                await Navigation.PushAsync(new AttachmentsPage(survey.FilteredAttachments(null), survey._id){ BackgroundColor = UI.White }, App.ShouldAnimate);
            })});

            var exampleResponsesTitle = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Example Responses",
            };

            var exampleResponsesText = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = "Tap here to view example responses to this project.",
            };
            // Visible only when at least one example result has a URL that passes IsValid.
            var exampleResponseStack = new StackLayout
            {
                Padding = new Thickness(10),
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 0,
                        Padding = new Thickness(0),
                        Children =
                        {
                            new StackLayout
                            {
                                Spacing = 0,
                                Children =
                                {
                                    exampleResponsesTitle,
                                    exampleResponsesText,
                                }
                            },
                            new Image
                            {
                                Source = ImageSource.FromFile("disclosure.png"),
                                HeightRequest = 20,
                                WidthRequest = 20,
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                            }
                        },
                    }
                },
                IsVisible = survey.example_results.HasItems() &&  survey.example_results.Any(x => x.url.IsValid()),
            };
            // Shares OpenExampleResponses with RestorePage, so both choose the summary page or the
            // single result in the same way.
            exampleResponseStack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => {
                await OpenExampleResponses();
            })});

            // Runs once for each cell the list creates; each new cell is subscribed to this page's
            // handlers and recorded so the timer can refresh it and SetPlaces can unsubscribe it.
            listView.ItemTemplate = new DataTemplate(() =>
            {
                PlaceCell placeCell = new PlaceCell();
                placeCell.OnActionTapped += OnActionTapped;
                placeCell.OnInfoTapped += OnInfoTapped;
                placeCells.Add(placeCell);
                return placeCell;
            });

            // A tap on the row body is handled like a tap on its info control; a null item reaches
            // OnInfoTapped as a null context, which it tolerates.
            listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                var placeContext = (PlaceContext)e?.Item;
                await OnInfoTapped(placeContext);
            };

            var moreInfoImage = new Image
            {
                Aspect = Aspect.AspectFit
            };
            moreInfoImage.Source = ImageSource.FromFile("plus.png");
            moreInfoImage.HeightRequest = 12;
            moreInfoImage.WidthRequest = 12;

            // The right-hand "More Info" marker in the header; it has no handler of its own, and
            // the tap handler on headerGrid opens the description.
            var updateProjectsStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new CustomLabel(UI.Styles.LabelSmallHighlight)
                    {
                        Text = "More Info",
                    },
                    moreInfoImage
                },
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                MinimumWidthRequest = 100,
                Padding = new Thickness(0, 3, 0, 0),
            };

            //
            // HEADER LAYOUT [START]
            //
            var headerGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                },
                ColumnSpacing = 10,
                RowSpacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            // The title goes in column 0, which takes the remaining width, and the "More Info"
            // marker goes in column 1, which is sized to its content.
            headerGrid.Children.Add(labelSurveyTitle);
            headerGrid.Children.Add(updateProjectsStack, 1, 0);
            //
            // HEADER LAYOUT [END]
            //

            ToolbarItems.Add(new ToolbarItem("Map", "globe_toolbar.png", async () => { await Navigation.PushAsync(new MapPage(survey), App.ShouldAnimate); }));

            // Shown only when total_claim_limit is positive.
            CustomLabel labelSurveyClaimLimit = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = $"You may claim up to {survey.total_claim_limit.ToString()} assignments for this project.",
                Style = UI.Styles.LabelSmall,
                IsVisible = survey.total_claim_limit > 0,
            };

            var stackStartDate = new StackLayout
            {
                Spacing = 5,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new CustomLabel(UI.Styles.LabelSurveyBlockA) { Text = "Assignments Start:", FontSize = 12 },
                    new CustomLabel(UI.Styles.LabelPlaceAddress) { Text = survey.start_default_date_formatted, FontSize = 12}
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = !string.IsNullOrEmpty(survey.start_default_date_formatted)
            };

            var stackSurvey = new StackLayout
            {
                Padding = new Thickness(10, 10, 10, 8),
                Spacing = 0,
                Children =
                {
                    headerGrid,
                    stackExtraInfo,
                    stackStartDate,
                    descriptionQuestion,
                    labelSurveyAccessTextOverride,
                    labelSurveyClaimLimit,
                    labelSurveyTimedAssignmentMessage,
                }
            };

            // Tapping anywhere in the title row opens the full description modally inside its own
            // NavigationPage.
            headerGrid.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () =>
            {
                await Navigation.PushModalAsync(new NavigationPage(new DescriptionPage(survey)) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            })});

            // Works on a copy of the survey's attributes, or an empty list when they are null.
            // Both inserts go at index 0, so a printing, recurring survey ends up with "Recurring"
            // before "Printing". "Recurring" is added only when the survey has no assignment
            // slots, and "shipment_required" is dropped whenever "shipment_clientdirect" is also
            // present.
            var workAttributes = survey.work_attributes.AsNotNull().ToList();
            if (survey.is_printing_required)
                workAttributes.Insert(0, "Printing");
            if (survey.is_recurring && !survey.has_assignment_slots)
                workAttributes.Insert(0, "Recurring");
            if (workAttributes.AsNotNull().Contains("shipment_clientdirect") && workAttributes.AsNotNull().Contains("shipment_required"))
                workAttributes.Remove("shipment_required");

            var workAttributesGrid = new WorkAttributesGrid(survey, workAttributes, true);

            // The list header frames the survey sections with light border boxes. Each horizontal
            // divider is visible only when the section beside it is, using the visibility already
            // set on those sections at construction time, so the dividers do not follow any later
            // change to a section.
            listView.Header = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 10),
                Spacing = 10,
                BackgroundColor = UI.White,
                Children =
                {
                    new StackLayout
                    {
                        Padding = 0,
                        Spacing = 0,
                        Margin = new Thickness(10, 0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                     {
                         new BoxView { Style = UI.Styles.BorderLightV },
                         new StackLayout
                         {
                             Spacing = 0,
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             Children = {
                                new BoxView { Style = UI.Styles.BorderLightH },
                                stackSurvey,
                                new BoxView { Style = UI.Styles.BorderLightH, IsVisible = stackExtraInfo.IsVisible },
                                new BoxView { Style = UI.Styles.BorderLightH, IsVisible = visitTimeConstraintStack.IsVisible  },
                                visitTimeConstraintStack, new BoxView { Style = UI.Styles.BorderLightH, IsVisible = attachmentstack.IsVisible  },
                                attachmentstack, new BoxView { Style = UI.Styles.BorderLightH, IsVisible = exampleResponseStack.IsVisible },
                                exampleResponseStack, new BoxView { Style = UI.Styles.BorderLightH, IsVisible = workAttributesGrid.IsVisible },
                                workAttributesGrid, new BoxView { Style = UI.Styles.BorderLightH }
                            },
                        }, new BoxView { Style = UI.Styles.BorderLightV }
                        }
                },
                    selectStoresDivider,
                }
            };

            // Making the list the whole content lets the survey header scroll away together with
            // the place rows.
            Padding = 0;
            Content = listView;

            // Runs each time the page appears, so rows reflect changes made on pages pushed from
            // here. The popup is shown when at least one survey feature is paired with its
            // still-set first-time setting. The projects-list check is awaited before the timer is
            // restarted.
            Appearing += async (object sender, System.EventArgs e) =>
            {
                SetPlaces();
                if (survey.is_claim_required && Settings.FirstTimeClaiming 
                    || (survey.is_recurring && Settings.FirstTimeRecurring)
                    || (survey.is_request_required && !survey.is_claim_required && Settings.FirstTimeRequesting) 
                    || (survey.shipment_required && Settings.FirstTimeShipping)
                    || (survey.is_printing_required && Settings.FirstTimePrinting)
                    || (survey.is_assignment_timed && Settings.FirstTimeAssignmentTimer)
                    || (survey.hourly_reward_cents > 0 && survey.is_hourly && Settings.FirstTimeHourlyAssignment))
                {
                    // Each flag argument repeats one clause of the condition above; the last
                    // argument passes hourly_reward_cents when the first-time hourly setting is
                    // set and 0 otherwise.
                    var firstTimeNoticePopup = new FirstTimeNoticePopup(this, survey.is_claim_required && Settings.FirstTimeClaiming, 
                        survey.is_recurring && Settings.FirstTimeRecurring, survey.is_request_required && !survey.is_claim_required && Settings.FirstTimeRequesting, 
                        survey.shipment_required && Settings.FirstTimeShipping, survey.is_printing_required && Settings.FirstTimePrinting,
                        survey.is_assignment_timed && Settings.FirstTimeAssignmentTimer, Settings.FirstTimeHourlyAssignment ? survey.hourly_reward_cents : 0);
                    ShowPopup(firstTimeNoticePopup);
                }
                
                await App.Api.CheckProjectsListAvailable();

                // The constructor already started a timer, so while it is still active this call
                // only sets waitingForTimer.
                StartTimer();
            };
            StartTimer();

            // Leaving the page clears activeTimer, and the running timer ends on its next tick.
            Disappearing += (s, e) =>
            {
                StopTimer();
            };
        }

        /// <summary>
        /// More than one example result opens a summary of all of them; exactly one opens it
        /// directly in a WebPage after a tracking event; none, or a null list, does nothing. The
        /// pushes use the root Detail navigation rather than this page's own.
        /// </summary>
        public async Task OpenExampleResponses()
        {
            if (survey.example_results.AsNotNull().Count() > 1)
            {
                await App.RootPage.Detail.Navigation.PushAsync(new ExampleResponseSummaryPage(survey.example_results), App.ShouldAnimate);
                return;
            }
            else
            { 
                var firstResult = survey.example_results?.FirstOrDefault();
                if (firstResult != null)
                {
                    TrackingHelper.TrackEvent("ExampleResponse", "View", "SurveyPage", new Dictionary<string, string> { { "survey_id", firstResult.survey_id }, { "response_id", firstResult.result_id } });

                    await App.RootPage.Detail.Navigation.PushAsync(new WebPage(firstResult.url, firstResult.title, false, firstResult.description) { BackgroundColor = UI.White }, App.ShouldAnimate);
                }
            }
        }

        /// <summary>
        /// Does nothing when the context or its preferred action is null. The list is disabled
        /// while the action's awaited work runs, and the rows are rebuilt only when
        /// OnActionSelected returns true.
        /// </summary>
        public async Task OnActionTapped(PlaceContext placeContext)
        {
            var action = placeContext?.preferred_action;
            if (action != null)
            {
                if (listView != null)
                    listView.IsEnabled = false;

                if (await action.OnActionSelected(placeContext.survey_place, this))
                    SetPlaces();

                if (listView != null)
                    listView.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears the selection, then returns at once if the list is disabled, which blocks a
        /// second tap while earlier work is still running. Otherwise it disables the list, may show
        /// the update notice, shows the place action sheet and re-enables the list.
        /// </summary>
        public async Task OnInfoTapped(PlaceContext placeContext)
        {
            var place = placeContext?.place;
            if (listView != null)
            {
                listView.SelectedItem = null;
            }

            if (listView == null || !listView.IsEnabled)
                return;

            listView.IsEnabled = false;

            // The update check applies only to a place that IsAvailableAndNotStarted reports as
            // available and not started for this survey and the current responses.
            if (place != null && place.IsAvailableAndNotStarted(survey, App.Responses))
            {
                UI.Busy(this);
                // The local holds false only when the survey reports update_available and the API
                // reports a connection. For example, an update on an offline device gives true, so
                // the notice is skipped.
                bool update_available = !(survey?.update_available == true && await App.Api.IsConnected());
                UI.NotBusy(this);

                if (update_available == false)
                {
                    // A true result means the alert took the refresh path, so the action sheet is
                    // not shown.
                    if (await ShowUpdateNotice())
                        return;
                }
            }

            // True only when the context carries a survey place marked as a parent.
            var isPlaceParent = placeContext?.survey_place != null && placeContext.survey_place.is_parent;

            // The rows are rebuilt only when the action sheet reports true.
            if (await PlaceClickUtilities.ShowActionSheet(this, survey, place, "Survey Page", false, isPlaceParent))
                SetPlaces();

            listView.IsEnabled = true;
        }

        /// <summary>
        /// Rebuilds the rows from survey.combined_ordered_places. The old cells are unsubscribed
        /// and forgotten first, and the item template then records the new cells as the list
        /// creates them.
        /// </summary>
        private void SetPlaces()
        {
            if (listView == null || survey == null)
                return;

            foreach (PlaceCell placeCell in placeCells)
            {
                placeCell.OnActionTapped -= OnActionTapped;
                placeCell.OnInfoTapped -= OnInfoTapped;
            }

            placeCells.Clear();

            // Reset to nothing and then back to avoid rebuilding list adapter
            if (App.IsAndroid)
            {
                // On Android the source is set to null before the new list is assigned.
                listView.ItemsSource = null;
            }

            // Each place becomes a PlaceContext around a new SurveyPlace; a place counts as a
            // parent when it has assignment slots.
            var placeContexts = survey.combined_ordered_places.Select(x => new PlaceContext(new SurveyPlace()
            {
                survey = survey,
                place = x,
                is_parent = x.assignment_slots.HasItems()
            })).ToList();

            listView.ItemsSource = placeContexts;
        }

        private async Task<bool> ShowUpdateNotice()
        {
            // On a true alert result the surveys are refreshed and the page removes itself from
            // its stack, and the method returns true; otherwise it returns false and the caller
            // goes on to the action sheet.
            if (await Compare.DisplayAlert(this, "Project Update Available", "Please update this project before starting a new store.", "Update Now", "Continue", true, true, "Please update this project before starting a new store. survey id: " + survey?._id))
            {
                API.RefreshSurveys(true, true);
                if (this.Parent != null)
                {
                    // The pop runs only when this page is attached and is the top of its
                    // navigation stack, so no other page is popped.
                    var page = Navigation.NavigationStack?.LastOrDefault();
                    if (page != null && page == this)
                    {
                        try
                        {
                            // This cannot be run on the first Page, NavigationPage won't allow.
                            Navigation.PopAsync(App.ShouldAnimate);
                        }
                        catch (Exception ex)
                        {
                            // A failed pop is logged as a warning, and the method still returns
                            // true.
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the per-second cell updates while the app is in the background.
        /// </summary>
        protected override void OnEnterBackground(App sender)
        {
            base.OnEnterBackground(sender);
            StopTimer();
        }

        /// <summary>
        /// Restarts the timer on return to the foreground and rebuilds the rows, so cells show
        /// current place data.
        /// </summary>
        protected override void OnEnterForeground(App sender)
        {
            base.OnEnterForeground(sender);
            StartTimer();

            if (survey != null && listView != null)
            {
                SetPlaces();
            }
        }

        /// <summary>
        /// When no timer is active, this marks one active and starts a one-second Device timer.
        /// When one is already active, it only sets waitingForTimer, so this call starts no second
        /// timer.
        /// </summary>
        private void StartTimer()
        {
            if (!activeTimer)
            {
                activeTimer = true;
                waitingForTimer = false;
                // Device.StartTimer keeps calling this callback for as long as it returns true.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if (placeCells != null && listView != null)
                    {
                        foreach (PlaceCell placeCell in placeCells)
                        {
                            // Each tick refreshes every recorded cell through UpdateTime.
                            placeCell.UpdateTime();
                        }
                    }

                    // A pending start request is cleared here, and activeTimer is set to true so
                    // the timer keeps running.
                    if (waitingForTimer)
                    {
                        activeTimer = true;
                        waitingForTimer = false;
                    }

                    return activeTimer;
                });
            }
            else
            {
                waitingForTimer = true;
            }
        }

        /// <summary>
        /// Records the survey id, or null when there is no survey, as this page's data.
        /// </summary>
        protected override PageData GetPageData()
        {
            return new PageData { survey_id = survey?._id };
        }

        /// <summary>
        /// Always reports restore priority 1.
        /// </summary>
        protected override int GetRestorePriority()
        {
            return 1;
        }

        /// <summary>
        /// Only clears the flag, so the running timer may call UpdateTime once more before its
        /// callback returns false and it stops.
        /// </summary>
        private void StopTimer()
        {
            activeTimer = false;
        }
    }
}
