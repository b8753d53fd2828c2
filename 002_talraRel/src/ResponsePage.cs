/*
 * Builds the screen for one survey response: a header with title, payment, timers, attachments and
 * link rows sits above a list of the response's visible sections, with a DONE button at the
 * bottom. The constructor stores the response and calls Init, which builds every view and hooks
 * Appearing and Disappearing. Each appearance re-reads the visible sections through
 * UpdateSections, refreshes dynamic rewards, offers a media retry for revisions and starts a
 * one-second ticker that Disappearing ends through the activeTimer flag. Section pages get this
 * page and can call RequestNextSection so the following section opens once the list has refreshed.
 * The DONE command counts required unanswered questions, inventory ones included, and then either
 * sends the user to the first incomplete section or marks the response for upload, saves the
 * response list and runs ResponseCompleted, which reports status and location and archives the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;
namespace talraRel
{
    public class ResponsePage : CustomPage, IResponseInterface, OverrideCallback
    {
        /// <summary>
        /// Holds one row per visible section; Init later sets its Header to the whole header stack,
        /// so the header scrolls together with the rows.
        /// </summary>
        private CustomListView listView = new CustomListView { VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.BackgroundGrey };
        /// <summary>
        /// Bottom banner button whose command runs the completion check built in Init.
        /// </summary>
        private CustomButton done = new CustomButton { Text = "DONE", VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.FillAndExpand, IsBanner = true };
        
        /// <summary>
        /// The one-second ticker in StartTimer writes to these two labels only when they are
        /// non-null.
        /// </summary>
        private CustomLabel timerLabel;
        private CustomLabel timerStatus;
        /// <summary>
        /// Created in Init only for timed responses that are not revisions; otherwise it stays null
        /// and the ticker skips it.
        /// </summary>
        private CustomLabel assignmentInProgressTimer;

        /// <summary>
        /// Shows the success or failure toast after a media retry in OnAppearing.
        /// </summary>
        private IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
        private CustomLabel rewardLabel;
        /// <summary>
        /// Collapsible area under the payment line; it starts hidden with only a divider, and
        /// ToggleRewardDetails shows or hides it.
        /// </summary>
        private StackLayout dynamicRewardsContainer;
        /// <summary>
        /// Pool of reward labels that UpdateRewardDetails reuses by index, so repeated refreshes
        /// re-use rows instead of adding a full new set each time.
        /// </summary>
        private List<CustomLabel> dynamicRewardLabels;
        /// <summary>
        /// Pairs of amount in cents and title, filled by UpdateActiveRewards and read by
        /// UpdateRewardDetails.
        /// </summary>
        private List<Tuple<int, string>> activeRewards;
        
        /// <summary>
        /// Icons swapped by ToggleRewardDetails: collapse while the details are open, expand while
        /// they are closed.
        /// </summary>
        private ImageSource collapseImageSource;
        private ImageSource expandImageSource;

        private Image rewardDetailsCollapse;
        /// <summary>
        /// Time of the last accepted UpdateSections call; the default value means no update has run
        /// yet, which turns off the two-second throttle for the first call.
        /// </summary>
        private DateTime lastSectionUpdate;

        private CustomLabel timeSpentLabel;
        private CustomLabel timerOverrideLabel;
        /// <summary>
        /// Hourly visit time shown in timeSpentLabel; AddTimer seeds it and OnTimer adds one second
        /// per tick.
        /// </summary>
        private TimeSpan timeSpent;

        /// <summary>
        /// Sections from the most recent WithVisibleSections callback; it stays null until that
        /// callback runs, and the DONE command checks for that.
        /// </summary>
        private List<SectionModel> sections;
        /// <summary>
        /// Attachments already added to the header, used by AddAttachment to drop entries that
        /// share a title.
        /// </summary>
        private List<AttachmentModel> attachments;
        private SurveyModel response;

        /// <summary>
        /// Flags for the StartTimer ticker: activeTimer decides whether the ticker keeps running,
        /// waitingForTimer marks a start request made while it was already running.
        /// </summary>
        private bool waitingForTimer;
        private bool activeTimer;
        /// <summary>
        /// Section whose successor should open after the next section refresh; it is cleared as
        /// soon as it is used.
        /// </summary>
        private SectionModel autoOpenNextSection;

        /// <summary>
        /// Section last opened from the list on iOS; OnAppearing scrolls back to it and then clears
        /// it.
        /// </summary>
        private object scrollItem;

        /// <summary>
        /// Rebuilds this page from saved page data by looking up the response with the same three
        /// ids that GetPageData writes. If the response list is null or holds no match, it logs and
        /// returns without pushing anything.
        /// </summary>
        public static async Task RestorePage(PageData pageData)
        {
            // try to find the matching response
            var response = App.Responses?.GetResponse(pageData.survey_id, pageData.place_id, pageData.assignment_id);
            if (response == null)
            {
                Log.Write("ResponsePage.RestorePage()-> Couldn't find response");
                return;
            }
            var page = new ResponsePage(response);
            await App.RootPage.Detail.Navigation.PushAsync(page, App.ShouldAnimate);
        }

        /// <summary>
        /// Saves the survey, place and assignment ids that RestorePage later uses to find the
        /// response again; each id is read with null checks, so a missing place gives null ids.
        /// </summary>
        protected override PageData GetPageData()
        {
            return new PageData{survey_id=response?._id, place_id=response?.place?._id, assignment_id=response?.place?.assignment_non_null._id};
        }

        protected override int GetRestorePriority()
        {
            return 2;
        }

        public ToolbarItem chatIcon;
        /// <summary>
        /// Set while a badge request is in progress so that more taps on the badge row during the
        /// request do nothing.
        /// </summary>
        bool badgeShowing = false;

        /// <summary>
        /// Keeps the response for every later step and builds the whole view at once through Init.
        /// </summary>
        public ResponsePage(SurveyModel response)
        {
            Title = "Project Steps";
            this.response = response;
            this.Init();
        }
        
        /// <summary>
        /// Runs only for hourly responses with the timer enabled and works from the most recent
        /// timer event. If that event started the timer, the time since the event is added to the
        /// stored time_spent; for example 1:00:00 stored plus an event 10 minutes ago gives
        /// 1:10:00, and a one-second ticker then counts on from there. If the event stopped the
        /// timer, the "tap to start" label is shown in place of the time. With no event, both
        /// labels keep the visibility set in Init, which is hidden.
        /// </summary>
        void AddTimer()
        {
            if (this.response.is_hourly && this.response.hourly_timer_enabled)
            {
                try
                {
                    TimerValidationEvent timerEvents;
                    timerEvents = response.recent_timer_event;

                    if (timerEvents != null)
                    {
                        // if timer started
                        if (timerEvents.timer_started)
                        {
                            // Both sides are UTC-based here, so the difference is the time the
                            // timer has been running since its last start event.
                            TimeSpan difference = DateTime.UtcNow - timerEvents.event_time;
                           
                                timeSpent = response.time_spent + difference;

                            if (timeSpent > TimeSpan.MinValue)
                            {
                                // Device.StartTimer keeps calling OnTimer every second for as long
                                // as OnTimer returns true.
                                Device.StartTimer(TimeSpan.FromSeconds(1), OnTimer);

                                this.timeSpentLabel.IsVisible = true;
                                this.timerOverrideLabel.IsVisible = false;
                            }
                        }
                        else
                        {
                            this.timerOverrideLabel.IsVisible = true;
                            this.timeSpentLabel.IsVisible = false;
                        }
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Ticks once per second while the latest timer event is still a start event. When it is
        /// not, the labels are switched back to "tap to start" and false is returned, which ends
        /// this ticker.
        /// </summary>
        bool OnTimer()
        {
            if (!response.recent_timer_event.timer_started)
            {
                this.timerOverrideLabel.IsVisible = true;
                this.timeSpentLabel.IsVisible = false;
                return false;
            }

            // increment timer
            timeSpent += new TimeSpan(0, 0, 1);
            // Formats the running total as hours, minutes and seconds, for example 01:10:05.
            timeSpentLabel.Text = "Total Time Spent: " + timeSpent.ToString(@"hh\:mm\:ss");
            timeSpentLabel.IsVisible = true;
            return true;
        }

        /// <summary>
        /// Static event raised at the very end of ResponseCompleted, so subscribers run after the
        /// status update, location send and archive have been started.
        /// </summary>
        public static event ResponseDelegate OnResponseCompletedEvent;
        public delegate void ResponseDelegate(SurveyModel response);

        /// <summary>
        /// Completion steps shared by every caller: tracking and log entries, an assignment status
        /// of visit_finished, a location send tagged survey_result, an archive of the created
        /// response, and finally the OnResponseCompletedEvent event. On Android the device position
        /// is refreshed first when it is missing or old, so the location sent is recent.
        /// </summary>
        public static async Task ResponseCompleted(SurveyModel response)
        {
            TrackingHelper.TrackEvent("Survey", "Response", "Done", new Dictionary<string, string>
            {
                { "survey_id", response._id },
                { "place_id", response.place?._id }
            });
            Log.Write("ResponsePage.Done()-> Marked as completed: survey - {0}, place - {1}", response._id, response.place?._id);
            App.Api.UpdateAssignmentStatus(response, "visit_finished", "none");

            // refresh a stale position before sending the location
            if (App.IsAndroid && App.Geo != null)
            {
                // A position stamped 6 minutes ago is refreshed before sending, while one stamped
                // 4 minutes ago is sent as it is.
                if (App.Position == null || DateTime.UtcNow - App.Position.Timestamp >= TimeSpan.FromMinutes(5))
                {
                    await App.Geo.GetPositionAsync(5000);
                }
            }

            App.Api.SendLocation("survey_result", App.Position, response.place, response, response.place?.assignment_non_null, null);
            response.CreateResponse().ArchiveS3(false);
            OnResponseCompletedEvent?.Invoke(response);
        }

        /// <summary>
        /// Called by the section pages that got this page as their parent, so that after the list
        /// refreshes the section after fromSection opens by itself.
        /// </summary>
        public void RequestNextSection(SectionModel fromSection)
        {
            SetAutoOpenSection(fromSection);
            UpdateSections();
        }

        /// <summary>
        /// Within two seconds of the last accepted section update the request is ignored, so no
        /// auto-open is queued.
        /// </summary>
        public void SetAutoOpenSection(SectionModel fromSection)
        {
            // For example, with the last update at 12:00:00, a call at 12:00:01.5 is dropped and a
            // call at 12:00:02.5 is accepted.
            if (lastSectionUpdate != default(DateTime) && DateTime.UtcNow.CompareTo(lastSectionUpdate.AddSeconds(2)) < 0)
            {
                return;
            }

            autoOpenNextSection = fromSection;
        }

        /// <summary>
        /// Refreshes the list from the response's visible sections, using the same two-second
        /// throttle as SetAutoOpenSection. The time is stamped before the callback runs, so a
        /// second call in that window returns at once even while the first is still waiting for its
        /// callback.
        /// </summary>
        void UpdateSections()
        {
            if (lastSectionUpdate != default(DateTime) && DateTime.UtcNow.CompareTo(lastSectionUpdate.AddSeconds(2)) < 0)
            {
                return;
            }

            lastSectionUpdate = DateTime.UtcNow;

            response.WithVisibleSections(async (List<SectionModel> visibleSections) =>
            {
                sections = visibleSections;

                // On Android the source is cleared first so the list rebuilds its rows and each
                // cell computes its status, count and opacity again.
                if (App.IsAndroid)
                {
                    this.listView.ItemsSource = null;
                }
                
                this.listView.ItemsSource = sections;


                // The pending section is cleared before any navigation so it opens only once, even
                // if another refresh follows.
                if (autoOpenNextSection != null && sections != null)
                {
                    var index = sections.IndexOf(autoOpenNextSection);
                    autoOpenNextSection = null;

                    // The next section has to exist: with four sections and fromSection at index
                    // 3, index + 1 is 4, which is not below the count of 4, so nothing opens.
                    if (index >= 0 && (index + 1) < sections.Count)
                    {
                        var next = sections[index + 1];
                        if (next.type == "inventory")
                        {
                            // An inventory section that belongs to the response's own sections
                            // opens with its section context; otherwise the inventory page gets no
                            // section and no parent page.
                            if (response.sections.Contains(next))
                            {
                                await this.Navigation.PushAsync(new InventoryPage(response, next, this), App.ShouldAnimate);
                            }
                            else
                            {
                                await this.Navigation.PushAsync(new InventoryPage(response, null, null), App.ShouldAnimate);
                            }
                        }
                        else
                        {
                            await this.Navigation.PushAsync(new SectionPage(next, response, this), App.ShouldAnimate);
                        }
                    }
                }
            });
        }

        #region Init

        /// <summary>
        /// Builds every view of the page in one pass. Order matters: timeSpentLabel and
        /// timerOverrideLabel must exist before AddTimer runs because AddTimer changes their
        /// visibility, and rewardLabel must have its final text before the header reads its
        /// visibility for the divider above the reward view.
        /// </summary>
        void Init()
        {
            // title
            CustomLabel titleLabel = new CustomLabel(UI.Styles.LabelPlaceName);
            titleLabel.Text = this.response.response_title_full;
            titleLabel.HorizontalTextAlignment = TextAlignment.Center;
            titleLabel.TextColor = UI.Green;
            titleLabel.FontSize = 17;

            // in store help
            this.ToolbarItems.Add(new ToolbarItem("In Store Help", null, (() => { }), ToolbarItemOrder.Default, 0) { Command = new CustomCommand(() => ShowInStoreHelp()) });

            // sub title
            CustomLabel subLabel = new CustomLabel(UI.Styles.LabelPlaceTime);
            subLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            subLabel.VerticalTextAlignment = TextAlignment.Center;
            subLabel.TextColor = UI.PlaceholderGrey;
            subLabel.Text = this.response.start_text;
            subLabel.HorizontalTextAlignment = TextAlignment.Center;

            // reward
            rewardLabel = new CustomLabel(UI.Styles.LabelPlaceName);
            rewardLabel.FontSize = 16;
            rewardLabel.HorizontalTextAlignment = TextAlignment.Center;
            rewardLabel.TextColor = UI.DarkGreen;

            // reward details
            var rewardDetailsLabel = new CustomLabel(UI.Styles.LabelPlaceName);
            rewardDetailsLabel.FontSize = 13;
            rewardDetailsLabel.Text = "Details";
            rewardDetailsLabel.HorizontalTextAlignment = TextAlignment.Center;
            rewardDetailsLabel.TextColor = UI.PlaceholderGrey;
            collapseImageSource = ImageSource.FromFile("collapse.png");
            expandImageSource = ImageSource.FromFile("expand.png");
            // Small arrow that ToggleRewardDetails swaps between the expand and collapse icons.
            rewardDetailsCollapse = new Image { VerticalOptions = LayoutOptions.EndAndExpand, HeightRequest = 12, WidthRequest = 12, Aspect = Aspect.AspectFit, Source = this.expandImageSource };
            // The Details row is visible only for responses with a dynamic reward, and the tap
            // handler for the reward details is added only when it is visible.
            StackLayout detailsRow = new StackLayout
            {
                Padding = new Thickness(0, 4, 0, 0),
                Spacing = 4,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    rewardDetailsLabel,
                    new ContentView { Padding = 0, VerticalOptions = LayoutOptions.CenterAndExpand, Content = rewardDetailsCollapse }
                },
                IsVisible = this.response.has_dynamic_reward
            };
            
            // payment text (prefer assignment amount, then assignment range, fallback to reward_cents)
            var rewardAmount = this.response.assignment_range_string;
            // With no place, or no amount, the value falls back to 0, which skips the first
            // branch.
            var placeReward = this.response.place?.assignment_non_null.amount ?? 0;
            if (placeReward > 0)
            {
                rewardLabel.Text = string.Format("Payment: {0:C}", placeReward);
            }
            else if (rewardAmount.IsValid())
            {
                rewardLabel.Text = string.Format("Payment: {0}", rewardAmount);
            }
            else if (this.response.reward_cents > 0)
            {
                // reward_cents holds cents, so 1250 becomes 12.50 before currency formatting.
                double rewardValue = this.response.reward_cents / 100.0;
                rewardLabel.Text = string.Format("Payment: {0:C}", rewardValue);
            }

            // Dynamic rewards override the text above with an estimate capped by reward_range_max.
            // For example, a maximum of 2000 cents and a place amount of 25 give Math.Min(20.00,
            // 25) = 20.00; with a maximum of 0 the place amount is used as it is.
            if (this.response.has_dynamic_reward && rewardAmount.IsValid())
            {
                rewardLabel.Text = string.Format("Estimated Payment: {0:C}", this.response.reward_range_max > 0 ? Math.Min(this.response.reward_range_max / 100.0, placeReward) : placeReward);
            }
            
            // The payment line is shown only when one of the branches above produced text that
            // passes IsValid.
            rewardLabel.IsVisible = rewardLabel.Text.IsValid();
            rewardDetailsLabel.IsVisible = rewardDetailsLabel.Text.IsValid();

            // more projects from this place
            var moreProjectsLabel = new CustomLabel(UI.Styles.LabelDefault);
            moreProjectsLabel.FontSize = 13;
            moreProjectsLabel.Text = "You have other projects available to be claimed at the same store.";
            moreProjectsLabel.HorizontalTextAlignment = TextAlignment.Center;
            // The same-store notice and its button start hidden and are shown below only when
            // another claimable project exists at this response's place.
            moreProjectsLabel.IsVisible = false;

            timeSpentLabel = new CustomLabel(UI.Styles.LabelCondensedSmall)
            {
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false
            };

            timerOverrideLabel = new CustomLabel(UI.Styles.LabelCondensedSmall)
            {
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "TAP TO START TIMER",
                IsVisible = false
            };
            // The override label opens a popup asking for a reason, but only while the latest
            // timer event is not a start event. This page is passed in as the callback argument,
            // and exceptions raised while showing or awaiting the popup are tracked rather than
            // rethrown.
            timerOverrideLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    if (!response.recent_timer_event.timer_started)
                    {
                        try
                        {
                            OverrideReasonPopup page = new OverrideReasonPopup(this, "Override Timer", "Please explain reasons for override.", this);

                            ShowPopup(page);

                            await page.Task;
                        }
                        catch(Exception ex)
                        {
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.ERROR);
                        }
                    }
                })
            });

            // Runs after both timer labels exist, since AddTimer sets their visibility.
            AddTimer();

            CustomButton moreProjectsButton = new CustomButton();
            moreProjectsButton.Text = "See Projects at Same Store";
            moreProjectsButton.IsVisible = false;
            moreProjectsButton.Clicked += MoreProjectsButton_Clicked;

            // The notice needs the setting to be on, the survey list and its places to be loaded,
            // and at least one survey place at this response's place that is available to claim.
            if (talraRel.Helpers.Settings.ShowSameStoreNoticeDuringResponse 
                && App.Surveys != null && App.Surveys.survey_places != null 
                && App.Surveys.survey_places.Any(x => x.place._id == response?.place?._id && SurveyPlace.IsAvailableForClaim(x)))
            {
                // Records that the notice was shown without a visit to the projects; the button
                // handler records the same event with viewed_projects set to true.
                TrackingHelper.TrackEvent("Same Store Available Message Shown", new Dictionary<string, string>
                {
                    { "shown_at", "during_response" },
                    { "viewed_projects", "false" }
                });
                TrackingHelper.TrackEvent("NearbyMessage", "DuringResponse", "False");
                moreProjectsLabel.IsVisible = true;
                moreProjectsButton.IsVisible = true;
            }

            DisclosureView descriptionButton = new DisclosureView() { Title = "More Info", Subtitle = "More information about this project and its payments." };
            // Opens the description page for this response as a modal page with its own navigation
            // bar.
            descriptionButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new CustomCommand(async () => await this.Navigation.PushModalAsync(new Xamarin.Forms.NavigationPage(new DescriptionPage(this.response))
            {
                BarTextColor = UI.White,
                BarBackgroundColor = UI.Highlight,
                BackgroundColor = UI.White
            }, App.ShouldAnimate)) });


             // Container for the reward breakdown; its first child is a divider, and
             // UpdateRewardDetails adds reward labels after it.
             dynamicRewardsContainer = new StackLayout
             {
                 Padding = new Thickness(0, 8, 0, 0),
                 Spacing = 0,
                 IsVisible = false,
                 Children =
                 {
                     new BoxView { Style = UI.Styles.BorderH, WidthRequest = 100, HorizontalOptions = LayoutOptions.Center }
                 }
             };
            
            StackLayout rewardView = new StackLayout
            {
                Padding = new Thickness(0, 6, 0, 2),
                Spacing = 0,
                Children =
                {
                    rewardLabel,
                    dynamicRewardsContainer,
                    detailsRow
                }
            };

            // The countdown row is shown only for timed assignments that are not revisions, and
            // the same test decides whether its label is created at all.
            StackLayout timerView = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = this.response.is_assignment_timed && !this.response.is_revision };
            if (this.response.is_assignment_timed && !this.response.is_revision)
            {
                timerView.Children.Add(new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelBoldMedium, Text = "Time Remaining: " });
                this.assignmentInProgressTimer = new CustomLabel(NamedSize.Medium) { Text = this.response.assignment_in_progress_time_remaining_string, TextColor = this.response.assignment_in_progress_time_remaining_color };
                timerView.Children.Add(this.assignmentInProgressTimer);
            }


            // Header stack: title and start text, a divider shown only with a payment line,
            // payment, same-store notice, hourly timer labels, same-store button and countdown,
            // then the More Info row.
            StackLayout header = new StackLayout { Padding = 0, Spacing = 0, Children = 
            {
                new StackLayout 
                { 
                    Padding = new Thickness(10, 10, 10, 10), Spacing = 0, Children = 
                    {
                        new StackLayout
                        {
                            Padding = new Thickness(0, 4, 0, 8), Spacing = 0, Children = 
                            {
                                titleLabel, subLabel
                            }
                        }, 
                        new BoxView { Style = UI.Styles.BorderH, WidthRequest = 100, HorizontalOptions = LayoutOptions.Center, IsVisible = rewardLabel.IsVisible },
                        rewardView,
                        moreProjectsLabel,
                        this.timeSpentLabel,
                        this.timerOverrideLabel,
                        moreProjectsButton,
                        timerView
                    }
                },

                descriptionButton
            }};

            // Only the details row is visible when there is a dynamic reward, so only then does
            // tapping the payment area expand or collapse the breakdown.
            if (detailsRow.IsVisible)
            {
                rewardView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ToggleRewardDetails()) });
            }

            // view all attachments (only if place has attachments)
           if (App.Surveys != null)
           {
                // Attachments come from two places, first the survey place found for this
                // assignment id and then the response's own place. AddAttachment drops entries
                // whose title was already added, so an attachment present in both shows once.
                var surveyPlace = App.Surveys.GetAssignmentSurveyPlace(this.response.place?.assignment_non_null._id);
                if (surveyPlace?.place?.assignment_non_null.attachments != null)
                {
                    foreach (var attachment in surveyPlace.place.assignment_non_null.attachments)
                    {
                        this.AddAttachment(attachment, header);
                    }
                }
           }

            if (this.response.place != null && this.response.place.assignment_non_null.attachments.HasItems())
            {
                foreach (AttachmentModel attachment in this.response.place.assignment_non_null.attachments)
                {
                    this.AddAttachment(attachment, header);
                }
            }

            // Section header for the list: a "PROJECT STEPS" divider, a line of instructions and a
            // border.
            var sectionTitle = new CustomDivider("PROJECT STEPS", false, true);
            StackLayout listHeader = new StackLayout
            {
                Padding = 0, Spacing = 0, Children = 
                {
                    sectionTitle, 
                    
                    new StackLayout { Padding = new Thickness(10, 8, 10, 8), Children = 
                    {
                        new StackLayout
                        {
                            Padding = 0, Spacing = 2, Children =
                            {
                                new CustomLabel(NamedSize.Medium)
                                {
                                    Text = "Listed below are the steps to complete this project.\nOpen each step and complete each item.",
                                    FontSize = 13,
                                    HorizontalTextAlignment = TextAlignment.Center
                                },
                            }
                        }
                    }},
                    new BoxView { Style = UI.Styles.BorderH },
                }
            };

            // Each cell works out its status, count and opacity when its binding context changes,
            // so a reset of ItemsSource updates every row. Finished sections are dimmed to 0.4
            // opacity and all others are shown at full opacity.
            this.listView.ItemTemplate = new DataTemplate(() =>
            {
                SectionCell cell = new SectionCell();
                cell.BindingContextChanged += (object sender, EventArgs e) =>
                {
                    var section = cell.BindingContext as SectionModel;
                    if (section != null)
                    {
                        if (section.type == "inventory")
                        {
                            // Inventory rows get their status, count and remaining items from the
                            // response's inventory template; with no template all three are null.
                            cell.status.FormattedText = this.response.inventory_template?.GetStatus(section, this.response);
                            cell.count.FormattedText = this.response.inventory_template?.GetCount(section, this.response);
                            var itemsRemaining = this.response.inventory_template?.GetItemsRemaining(section, this.response);
                            if (cell.View != null)
                            {
                                // A null remaining count (no template) keeps full opacity, while
                                // zero items remaining dims the row.
                                cell.View.Opacity = (itemsRemaining == null || itemsRemaining > 0) ? 1 : 0.4;
                            }
                        }
                        else
                        {
                            cell.status.FormattedText = section.status;
                            cell.count.FormattedText = section.count;
                            if (cell.View != null)
                            {
                                // Five visible questions with five answered gives 5 - 5 = 0 and a
                                // dimmed row; three answered gives 2 and full opacity. A null
                                // question list keeps full opacity.
                                cell.View.Opacity = (section.visible_questions == null || (section.visible_questions.Count - section.visible_questions.Count(x => x.isAnswered)) != 0) ? 1 : 0.4;
                            }
                        }
                    }
                };
                return cell;
            });

            // The list is disabled while the next page is pushed so a second tap cannot push
            // another page, and enabled again once the push finishes.
            this.listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                this.listView.IsEnabled = false;
                // The tapped section is read from SelectedItem and the selection is then cleared
                // so the same row can be tapped again later.
                SectionModel section = (sender as ListView).SelectedItem as SectionModel;
                (sender as ListView).SelectedItem = null;
                
                // Same routing as the auto-open path: inventory sections that belong to the
                // response open with section context, other inventory sections open without it,
                // and all other sections open a SectionPage with this page as parent.
                if (section.type == "inventory")
                {
                    if (this.response.sections.Contains(section))
                    {
                        await this.Navigation.PushAsync(new InventoryPage(this.response, section, this), App.ShouldAnimate);
                    }
                    else
                    {
                        // push with no inventory section context
                        await this.Navigation.PushAsync(new InventoryPage(this.response, null, null), App.ShouldAnimate);
                    }
                }
                else
                {
                    await this.Navigation.PushAsync(new SectionPage(section, this.response, this), App.ShouldAnimate);
                }

                this.listView.IsEnabled = true;

                // Stores the tapped section so OnAppearing can scroll it back into view when the
                // user returns.
                if (App.IsIos)
                {
                    // this is a workaround for a bug that sometimes occurs on iOS.
                    // This basically tells the listView to function as if
                    // the screen had just become active
                    scrollItem = section;
                }
            };

            // Checks the visible sections for required questions still open before allowing
            // completion. The button is disabled during the check; it is enabled again only on the
            // "Answer Now" path, because every other path ends by popping to the root page.
            done.Command = new Command(async () =>
            {
                done.IsEnabled = false;

                if(sections != null)
                {
                    // unansweredInventoryQuestions is a running total over all inventory sections;
                    // requiredQuestions gathers unanswered questions from the other sections;
                    // sectionToOpen is the first section found with missing work.
                    int unansweredInventoryQuestions = 0;
                    var requiredQuestions = new List<QuestionModel>();
                    SectionModel sectionToOpen = null;

                    foreach(var section in sections)
                    {
                        if(section.is_inventory)
                        {
                            // Snapshot of the running total, used below to tell whether this
                            // section added any missing answers.
                            var count = unansweredInventoryQuestions;

                            // Inventory items that are shown in this section, matched by the
                            // section key.
                            var inventoryItems = this.response
                                ?.inventory_template
                                ?.items
                                .AsNotNull()
                                .Where(x => x.shown_in_sections.AsNotNull().Contains(section.key))
                                .ToList();

                            var inventoryAnswers = inventoryItems.AsNotNull().SelectMany(x => x.answers.AsNotNull());
                            var unansweredInventoryItems = inventoryItems.AsNotNull().Count(x => !x.answers.HasItems());
                            var requiredInventoryQuestions = section.visible_questions.Where(q => q.response_type != "readonly" && q.is_required);

                            // Each item without any answers misses every required non-readonly
                            // question in the section. For example, 1 unanswered item and 2
                            // required questions add 2.
                            unansweredInventoryQuestions += unansweredInventoryItems * requiredInventoryQuestions.Count();

                            foreach(var q in requiredInventoryQuestions.AsNotNull())
                            {
                                // For items that do have answers, each answer to a required
                                // question counts as missing when it has no string value and no
                                // array value and is not marked as not carried or out of stock.
                                // One such blank answer on top of the example above brings the
                                // total to 3.
                                unansweredInventoryQuestions += inventoryAnswers.Count(x => x.question_id == q._id && string.IsNullOrEmpty(x.value as string) && x.valueToStringArray == null && !x.disabled_not_carried && !x.disabled_out_of_stock);
                            }

                            // The first inventory section that raised the total becomes the
                            // section to open.
                            if(unansweredInventoryQuestions > count && sectionToOpen == null)
                            {
                                sectionToOpen = section;
                            }

                        }else{

                            // Collects all unanswered non-readonly questions, optional ones
                            // included; the required filter is applied later when counting, so
                            // sectionToOpen can be a section whose open questions are all
                            // optional.
                            var unanswered = section.visible_questions.Where(q => q.response_type != "readonly" && !q.isAnswered);

                            requiredQuestions.AddRange(unanswered);

                            if(unanswered.HasItems() && sectionToOpen == null)
                            {
                                sectionToOpen = section;
                            }
                        }
                    }

                    // Only required questions count here, so a response with nothing but optional
                    // questions open goes straight to the completion prompt.
                    var remainingRequired = requiredQuestions.Count(q => q.is_required) + unansweredInventoryQuestions;

                    if (remainingRequired > 0)
                    {
                        var message = "";

                        if (string.IsNullOrEmpty(this.response.missing_questions_message))
                        {
                            // Wording follows the count: 1 gives "1 unanswered question that is
                            // required ... finish this question", while 3 gives "3 unanswered
                            // questions that are required ... finish these questions".
                            message = string.Format("You still have {0} unanswered question{1} that {2} required.\n\nYou will need to finish {3} question{1} before uploading.",
                                                        remainingRequired, remainingRequired == 1 ? "" : "s", remainingRequired == 1 ? "is" : "are", remainingRequired == 1 ? "this" : "these");
                        }
                        else
                        {
                            message = this.response.missing_questions_message;
                        }

                        // The response is marked as not ready for upload before the alert,
                        // whatever the user then picks.
                        this.response.should_upload = false;
                        // "Answer Now" opens a section and returns without leaving this page;
                        // "Later" falls through to the pop to the root page below.
                        if (await DisplayAlert("Required Questions Remain", message, "Answer Now", "Later"))
                        {
                            // When the scan picked no section, the first section with a required
                            // and unanswered question is used.
                            var section = sectionToOpen ?? sections.FirstOrDefault(x => x.visible_questions.Any(y => y.is_required_and_unanswered));
                            if (section != null)
                            {
                                if(section.type == "inventory")
                                {
                                    if(this.response.sections.Contains(section))
                                    { 
                                        await this.Navigation.PushAsync(new InventoryPage(this.response, section, this), App.ShouldAnimate);
                                    }
                                    else{                                            
                                        // push with no inventory section context
                                        await this.Navigation.PushAsync(new InventoryPage(this.response, null, null), App.ShouldAnimate);
                                    }
                                }
                                else{
                                    await this.Navigation.PushAsync(new SectionPage(section, this.response, this), App.ShouldAnimate);
                                }
                            }
                            
                            done.IsEnabled = true;
                            return;
                        }
                    }
                    else
                    {
                        // Nothing required is left, so the user confirms that the response may be
                        // uploaded.
                        var message = "Is this response ready for upload? \n\nOnce marked as ready for upload, the response may be uploaded automatically in the background.";

                        if (await DisplayAlert("Assignment Completion", message, "Yes", "No"))
                        {
                            // Marks the response ready for upload and stamps the time of the last
                            // answer in UTC.
                            response.should_upload = true;
                            response.last_answered_at = DateTime.UtcNow;

                            if (this.response.silent_geo_validation_required)
                            {
                                // The event list is created when it is null, and a non-enter event
                                // with reason response_done is added.
                                this.response.validation_events = this.response.validation_events ?? new List<GeofenceValidationEvent>();
                                this.response.validation_events.Add(new GeofenceValidationEvent { event_time = DateTime.UtcNow, event_reason = GeoValidationEventReason.response_done, is_enter_event = false });
                            } 

                            // Hourly responses show a notice and then record a timer event with
                            // reason response_done and false, which stops the visit timer.
                            if (this.response.is_hourly && this.response.hourly_timer_enabled)
                            {
                                await DisplayAlert("Timer", "This will stop your visit Timer.", "Okay");

                                await response.AddTimerEvent(TimerValidationEventReason.response_done, false);                                    
                            }
                            
                            if (App.Responses != null)
                            {
                                // A response missing from the loaded list is tracked together with
                                // whether a matching response exists for the same survey and
                                // place; the list is saved in either case.
                                if(App.Responses.responses != null && !App.Responses.responses.Contains(response))
                                {
                                    // would be super-supprising if this happens often, but wanna make sure that it doesn't!
                                    var existing = App.Responses.GetResponse(response, response.place, response.place?.assignment_non_null, response.place?.assignment_slot);
                                    TrackingHelper.TrackHandledException(new InvalidOperationException("Active response isn't included in responselist."), new Dictionary<string, string>
                                    {
                                        { "user_id", App.User?._id },
                                        { "survey_id", response._id }, { "place_id", response.place?._id }, { "same_survey_place", (existing != null).ToString() }
                                    });
                                }
                                await App.Responses.Save(true);
                            }
                            else
                            {
                                TrackingHelper.TrackHandledException(new InvalidOperationException("Responselist isn't initialized despite an existing active response."), new Dictionary<string, string>
                                {
                                    { "user_id", App.User?._id }, { "survey_id", response._id }, { "place_id", response.place?._id }
                                });
                            }

                            ResponseCompleted(this.response);
                        }
                        else
                        {
                            response.should_upload = false;
                        }
                    }
                }else{
                    // With no section list loaded, the case is tracked and the page still pops to
                    // the root below.
                    TrackingHelper.TrackHandledException(new ArgumentException("Sections was null in response page"));
                }
                // Every path except "Answer Now" ends here, including a declined completion; the
                // pop runs only while the page still has a parent.
                try
                {
                    if (this.Parent != null)
                    {
                        await this.Navigation.PopToRootAsync(App.ShouldAnimate);
                    }
                }
                catch (Exception exc)
                {
                    // sometimes there will be an error when pushing a new view controller while
                    // this view controller is still animating between state
                    TrackingHelper.TrackHandledException(exc);
                }
            });

            // attachments
            StackLayout attachmentsView = CreateLinkRow("Attachments", "Tap here to view project attachments.", true);
            // The row appears only when the filtered attachments for the response's place are
            // non-null and have items; the tap handler filters again when pressed.
            attachmentsView.IsVisible = this.response.FilteredAttachments(this.response.place) != null && this.response.FilteredAttachments(this.response.place).HasItems();
            attachmentsView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await this.Navigation.PushAsync(new AttachmentsPage(this.response.FilteredAttachments(this.response.place), this.response._id) { BackgroundColor = UI.White }, App.ShouldAnimate)) });

            // authorization badge
            var alertHelper = DependencyService.Get<IDeviceAlertHandler>();
            // Uses the response's badge prompt text when it is present, otherwise a default
            // prompt.
            StackLayout badgeView = CreateLinkRow("Authorization", string.IsNullOrEmpty(this.response?.badge_prompt_text) ? "Tap here to show authorization badge." : this.response.badge_prompt_text, false);
            badgeView.IsVisible = this.response.show_badge;
            // Fetches the badge for this response and place and presents its HTML through the
            // device alert handler. Nothing is shown when the badge or its HTML is missing, and
            // badgeShowing blocks overlapping requests.
            badgeView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
            {
                if (!badgeShowing)
                {
                    badgeShowing = true;
                    var badge = await App.Api.GetBadge(this.response._id, this.response.place?._id, this.response.place_assignment_id);
                    if (badge != null && !string.IsNullOrEmpty(badge.html))
                    {
                        await alertHelper.PresentAlert(new BadgeRequestPayload { html = badge.html });
                    }
                    badgeShowing = false;
                }
            }) });

            // store info
            StackLayout storeInfoView = CreateLinkRow("Store Info", "Tap here to view store info.", true);
            // Store info is shown when the place has notes, a valid phone number or business
            // hours.
            storeInfoView.IsVisible = !string.IsNullOrEmpty(this.response.place?.notes) || (this.response.place?.phone_number_valid ?? false) || this.response.place?.business_hours != null;
            storeInfoView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await this.Navigation.PushAsync(new DescriptionPage(this.response.place, false) { BackgroundColor = UI.White }, App.ShouldAnimate)) });

            // visit summaries
            var visitSummaryViews = new List<View>();
            // Each visit summary marked show_in_visit adds a border and a link row that opens its
            // summary page; null entries are skipped.
            foreach (var visitSummary in this.response.visit_summaries.AsNotNull())
            {
                if (visitSummary != null && visitSummary.show_in_visit)
                {
                    StackLayout summaryView = CreateLinkRow(visitSummary.title, visitSummary.description, true);
                    summaryView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await this.Navigation.PushAsync(new VisitSummaryPage(visitSummary, this.response) { BackgroundColor = UI.White }, App.ShouldAnimate)) });
                    visitSummaryViews.Add(new BoxView { Style = UI.Styles.BorderH });
                    visitSummaryViews.Add(summaryView);
                }
            }

            // revision notice
            var revisionMessageLabel = new CustomLabel(NamedSize.Medium)
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = UI.Red,
                FontSize = 14,
                Text = this.response.revision_message,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = this.response.revision_message.IsValid()
            };
            var revisionNoticeLabel = new CustomLabel(NamedSize.Medium)
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontAttributes = FontAttributes.Bold,
                TextColor = UI.Black,
                FontSize = 12,
                Text = "You are modifying a previous assignment. Please upload any changes made.",
                HorizontalTextAlignment = TextAlignment.Center
            };
            StackLayout revisionView = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(14, 12), Spacing = 0, Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0, Children =
                        {
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 6, Children =
                                {
                                    revisionMessageLabel, revisionNoticeLabel
                                }
                            }
                        }
                    }
                }
            };

            // Order of the list header: main header, then attachments, badge and store info rows
            // each with its own border, then visit summaries, the steps heading and, for
            // revisions, the revision notice.
            StackLayout listViewHeader = new StackLayout
            {
                BackgroundColor = Color.White, Padding = 0, Spacing = 0, Children =
                {
                    header,
                    new BoxView { Style = UI.Styles.BorderH, IsVisible = attachmentsView.IsVisible },
                    attachmentsView,
                    new BoxView { Style = UI.Styles.BorderH, IsVisible = badgeView.IsVisible },
                    badgeView,
                    new BoxView { Style = UI.Styles.BorderH, IsVisible = storeInfoView.IsVisible },
                    storeInfoView
                }
            };
            foreach (var view in visitSummaryViews)
            {
                listViewHeader.Children.Add(view);
            }
            listViewHeader.Children.Add(listHeader);
            if (this.response.is_revision)
            {
                listViewHeader.Children.Add(revisionView);
                listViewHeader.Children.Add(new BoxView { Style = UI.Styles.BorderH });
            }

            // The page content is the list with the DONE footer under it; the header travels
            // inside the list.
            var mainStack = new StackLayout { Padding = 0, Spacing = 0, Children = { this.listView } };

            var footerStack = new StackLayout { Padding = 0, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.BackgroundGrey };
            footerStack.Children.Add(this.done);
            mainStack.Children.Add(footerStack);
            
            this.Content = mainStack;
            listView.Header = listViewHeader;

            // Appearing refreshes sections, rewards and timers; Disappearing stops the one-second
            // ticker.
            this.Appearing += OnAppearing;
            this.Disappearing += OnDisappearing;
        }
        #endregion

        /// <summary>
        /// Builds a tappable row with a bold title over a subtitle and an optional disclosure
        /// arrow, wrapped in a padded stack. Callers attach their tap gestures to the returned
        /// outer stack, so taps anywhere in the padding count.
        /// </summary>
        StackLayout CreateLinkRow(string title, string subtitle, bool showDisclosure)
        {
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0, Children =
                {
                    new StackLayout
                    {
                        Spacing = 0, Children =
                        {
                            new CustomLabel(UI.Styles.LabelSurveyTitle) { Text = title },
                            new CustomLabel(NamedSize.Medium) { Text = subtitle }
                        }
                    }
                }
            };

            if (showDisclosure)
            {
                row.Children.Add(new Image { Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 20, WidthRequest = 20, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.EndAndExpand });
            }

            return new StackLayout { Padding = new Thickness(10), Spacing = 0, Children = { row } };
        }

        /// <summary>
        /// The local async function lets the synchronous command start the push without waiting for
        /// it.
        /// </summary>
        void ShowInStoreHelp()
        {
            async void openMessagePage()
            {
                await this.Navigation.PushAsync(new MessagesPage() {
                    OpenInStoreHelpOnStart = true
                });
            }
            openMessagePage();
        }

        /// <summary>
        /// Records that the same-store projects were opened and pushes the detail page for this
        /// response's place.
        /// </summary>
        void MoreProjectsButton_Clicked(object sender, EventArgs e)
        {
            async void openPlaceSurveys()
            {
                TrackingHelper.TrackEvent("Same Store Available Message Shown", new Dictionary<string, string>
                {
                    { "shown_at", "during_response" },
                    { "viewed_projects", "true" }
                });
                TrackingHelper.TrackEvent("NearbyMessage", "DuringResponse", "True");
                await this.Navigation.PushAsync(new PlaceDetailPage(response?.place));
            }
            openPlaceSurveys();
        }

        /// <summary>
        /// Runs on every appearance: stops inventory tracking, refreshes the sections, restores the
        /// iOS scroll position, refreshes the dynamic reward, offers a media retry for revisions,
        /// and then starts the ticker.
        /// </summary>
        void OnAppearing(object sender, EventArgs e)
        {
            async void updateSections()
            {
                InventoryTracking.Stop();
                UpdateSections();
                
                // work-around for an iOS bug
                if (this.scrollItem != null && App.IsIos && this.listView != null)
                {
                    // Listview lose its scroll position after returning from portion.
                    this.listView.ScrollTo(this.scrollItem, ScrollToPosition.Center, false);
                    scrollItem = null;
                }

                if (this.response.has_dynamic_reward)
                {
                    // The estimate is capped the same way as in Init: 1850 cents with a maximum of
                    // 1500 gives Math.Min(15.00, 18.50) = 15.00.
                    this.response.WithDynamicRewardCents(total_reward_cents =>
                    {
                        double rewardValue = total_reward_cents / 100.0;
                        this.rewardLabel.Text = string.Format("Estimated Payment: {0:C}", this.response.reward_range_max > 0 ? Math.Min(this.response.reward_range_max / 100.0, rewardValue) : rewardValue);
                        // After the total, the breakdown is rebuilt; UpdateRewardDetails only
                        // redraws it while the details are expanded.
                        this.response.WithActiveDynamicRewards(active_rewards =>
                        {
                            this.UpdateActiveRewards(active_rewards);
                            this.UpdateRewardDetails();
                        });
                    });
                }

                // Offers a download retry when a revision still has media files missing.
                if (this.response.is_revision && this.response.is_missing_media)
                {
                    // this is a revision and there are one or more missing media files. Likely because there was an error downloading them when it was restored in the background.
                    bool retryAllMedia = await this.DisplayAlert("Missing Media", "This revision has one or more missing media files that did not download when it was restored. Would you like to try downloading them again now?", "Yes", "No Thanks");
                    if (retryAllMedia)
                    {
                        UI.Busy(this);
                        // The retry restores answers with an empty list and true; is_missing_media
                        // is then read again to pick the success or error toast.
                        await this.response.RestoreAnswers(new System.Collections.Generic.List<AnswerModel>(), true);

                        if (this.response.is_missing_media)
                        {
                            notificator.Notify(ToastNotificationType.Error, "Media Download Failed", "One or more missing media files failed to download successfully. Please make sure you have a stable WiFi or cellular connection and try again. (Please Note: You can still edit answers for this revision and upload without any issues).", TimeSpan.FromSeconds(10), null, true);
                        }
                        else
                        {
                            notificator.Notify(ToastNotificationType.Success, "Media Download Successful", "All Media files have been successfully downloaded for this response.", TimeSpan.FromSeconds(6), null, true);
                        }
                        UI.NotBusy(this);
                    }
                }

                this.StartTimer();
            }
            updateSections();
        }

        /// <summary>
        /// Starts a one-second ticker when activeTimer is false; it copies the validation timer
        /// text and the assignment countdown into their labels and keeps running while activeTimer
        /// stays true. A call while activeTimer is already true only sets waitingForTimer, which
        /// the next tick clears while leaving activeTimer set.
        /// </summary>
        void StartTimer()
        {
            if (!this.activeTimer)
            {
                this.activeTimer = true;
                this.waitingForTimer = false;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if (this.timerLabel != null)
                    {
                        this.timerLabel.Text = this.response.visit_validation_timer_string;
                    }
                    if (this.timerStatus != null)
                    {
                        this.timerStatus.FormattedText = this.response.visit_validation_timer_status;
                    }
                    if (this.assignmentInProgressTimer != null)
                    {
                        this.assignmentInProgressTimer.Text = this.response.assignment_in_progress_time_remaining_string;
                        this.assignmentInProgressTimer.TextColor = this.response.assignment_in_progress_time_remaining_color;
                    }
                    if (this.waitingForTimer)
                    {
                        this.activeTimer = true;
                        this.waitingForTimer = false;
                    }
                    // Returning false ends the Device timer, which is how StopTimer stops the
                    // ticker at its next tick.
                    return this.activeTimer;
                });
            }
            else
            {
                this.waitingForTimer = true;
            }
        }

        /// <summary>
        /// Only clears the flag, so the ticker may run once more before it ends; the hourly OnTimer
        /// ticker is not affected.
        /// </summary>
        void StopTimer()
        {
            this.activeTimer = false;
        }

        void OnDisappearing(object sender, EventArgs e)
        {
            this.StopTimer();
        }

        /// <summary>
        /// Opening the breakdown fills it straight away, because UpdateRewardDetails returns early
        /// while the container is hidden.
        /// </summary>
        void ToggleRewardDetails()
        {
            dynamicRewardsContainer.IsVisible = !dynamicRewardsContainer.IsVisible;

            if (dynamicRewardsContainer.IsVisible)
            {
                UpdateRewardDetails();
            }

            rewardDetailsCollapse.Source = dynamicRewardsContainer.IsVisible ? collapseImageSource : expandImageSource;
        }

        /// <summary>
        /// Rebuilds the breakdown list from scratch: a base payment entry first when
        /// base_reward_cents is above zero, then one entry for each active dynamic reward. A base
        /// of 1000 with rewards of 250 and -100 gives three entries.
        /// </summary>
        void UpdateActiveRewards(List<DynamicRewardModel> active_rewards)
        {
            activeRewards = new List<Tuple<int, string>>();

            if (response.base_reward_cents > 0)
            {
                activeRewards.Add(new Tuple<int, string>(response.base_reward_cents, "Base Payment"));
            }

            activeRewards.AddRange(active_rewards.AsNotNull().Select(x => new Tuple<int, string>(x.reward_cents, x.title)).ToList());
        }

        /// <summary>
        /// Redraws the reward breakdown while it is expanded. All pooled labels are hidden first,
        /// then labels are reused by index for each active reward, and new ones are created only
        /// when the pool is too short.
        /// </summary>
        void UpdateRewardDetails()
        {
            if (!dynamicRewardsContainer.IsVisible)
            {
                return;
            }
            
            dynamicRewardLabels = dynamicRewardLabels ?? new List<CustomLabel>();

            foreach (var rewardLabel in dynamicRewardLabels)
            {
                rewardLabel.IsVisible = false;
            }

            if (!activeRewards.HasItems())
            {
                return;
            }

            for (int i = 0; i < activeRewards.Count; i++)
            {
                var reward = activeRewards[i];
                var rewardLabel = i < dynamicRewardLabels.Count ? dynamicRewardLabels[i] : null;
                if (rewardLabel == null)
                {
                    rewardLabel = new CustomLabel(UI.Styles.LabelPlaceName) { FontSize = 13, HorizontalTextAlignment = TextAlignment.Center };
                    dynamicRewardsContainer.Children.Add(rewardLabel);
                    dynamicRewardLabels.Add(rewardLabel);
                }

                // Amounts are shown with a sign and in units: -150 cents becomes "-" followed by
                // 1.50 in currency format and the title, in red; positive amounts show "+" in dark
                // green.
                rewardLabel.Text = $"{(reward.Item1 < 0 ? "-" : "+")}{(Math.Abs(reward.Item1) / (float)100).ToString("C")} - {reward.Item2}";
                rewardLabel.TextColor = reward.Item1 < 0 ? UI.Red : UI.DarkGreen;
                rewardLabel.IsVisible = true;
            }

            // When a maximum is set, a notice with the cap in currency format is added after the
            // reward rows.
            if (response.reward_range_max > 0)
            {
                var notice = new CustomLabel(UI.Styles.LabelPlaceName) { FontSize = 13, HorizontalTextAlignment = TextAlignment.Center, TextColor = UI.DarkGreen, Text = $"This project has maximum payment limit of: {response.reward_range_max / (double)100:C}" };
                dynamicRewardsContainer.Children.Add(notice);
                dynamicRewardLabels.Add(notice);
            }
        }

        /// <summary>
        /// Adds one attachment row to the header. Null arguments and titles already added are
        /// ignored. Tapping the row copies the attachment URL to the clipboard; without a URL it
        /// falls back to the title and description, and with neither of those it does nothing.
        /// </summary>
        void AddAttachment(AttachmentModel attachment, StackLayout parent)
        {
            if (attachment == null || parent == null)
            {
                return;
            }

            attachments = attachments ?? new List<AttachmentModel>();

            if (attachments.Any(x => x.title == attachment.title))
            {
                return;
            }

            attachments.Add(attachment);

            DisclosureView attachmentsButton = new DisclosureView() { Title = attachment.title, Subtitle = attachment.description };
            attachmentsButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (App.DeviceInfo != null)
                    {
                        var text = attachment.url;
                        if (!text.IsValid())
                        {
                            if (attachment.title.IsValid() && attachment.description.IsValid())
                            {
                                // For example, no URL with title "Planogram" and description
                                // "Aisle 4" copies "Planogram - Aisle 4".
                                text = $"{attachment.title} - {attachment.description}";
                            }
                            else if (attachment.title.IsValid())
                            {
                                text = $"{attachment.title}";
                            }
                            else if (attachment.description.IsValid())
                            {
                                text = $"{attachment.description}";
                            }
                            else
                            {
                                return;
                            }
                        }

                        App.DeviceInfo.CopyToClipboard(text);
                        DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Info, "Copied to clipboard:", text, TimeSpan.FromSeconds(3));
                    }
                })
            });

            // hide disclosure
            attachmentsButton.disclosureView.IsVisible = false;

            parent.Children.Add(attachmentsButton);
        }
        #region IResponseInterface Members

        /// <summary>
        /// Called with the reason from the override popup: records an override_timer event with
        /// true and the reason, then reruns AddTimer so the labels and the time display follow the
        /// new latest event.
        /// </summary>
        public async Task OverrideCompleted(string reason)
        {
            await response.AddTimerEvent(TimerValidationEventReason.override_timer, true, reason);
            AddTimer();
        }
        #endregion
    }
}
