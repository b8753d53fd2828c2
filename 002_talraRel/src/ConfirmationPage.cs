/*
 * Shows a list of assignments for one batch, under a header card and above a bar of buttons. The
 * header card holds a title, a reward badge, bonuses, a message and an expiry countdown. On the
 * first Appearing the page fetches the batch through GetAssignments, wraps each result in a new T
 * and passes the list to SetAssignmentContexts, which rebinds the list view. Tapping a row, or a
 * cell's action, disables the UI, runs the chosen action, rebinds the list if the action returns
 * true, and then re-enables the UI. Subclasses supply text and button state through abstract and
 * virtual properties, which EnableUi and UpdateUi read again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// T needs a parameterless constructor because the Appearing handler creates one context per
    /// fetched assignment with new T () and then sets its assignment.
    /// </summary>
    public abstract class ConfirmationPage<T> : CustomPage where T : SimpleAssignmentContext, new()
    {
        private bool loading = true;
        protected string batchId;
        /// <summary>
        /// Set to true before the fetch starts, so later Appearing events skip loading; it is reset
        /// to false when the fetch returns no items, so the next appearance fetches again.
        /// </summary>
        private bool init;
        /// <summary>
        /// The list currently bound to listView. SetAssignmentContexts replaces it as a whole, and
        /// it stays null until the first load finishes.
        /// </summary>
        protected List<T> assignmentContexts;

        private CustomListView listView = new CustomListView (typeof (SimpleAssignmentCell<T>), false, false);
        protected CustomLabel emptyLabel;
        private CustomDivider divider;

        private CustomButton _alternateButton;
        private CustomButton _confirmButton;
        private CustomButton _alternateConfirmButton;
        private CustomButton _requestButton;

        /// <summary>
        /// Raised only from OnActionTapped after a preferred action returns true; the row-tap
        /// context menu path does not raise it.
        /// </summary>
        public Action AssignmentContextChanged;

        private StackLayout emptyLayout;
        private CustomLabel headerTitleLabel;
        private CustomLabel headerMessageLabel;

        private CustomLabel rewardLabel;
        private StackLayout rewardLayout;

        private CustomLabel expiryCountDown;
        private ContentView expiryLayout;

        private BindableStackLayout bonusStack;

        /// <summary>
        /// Time remaining until the offer ends; OnTimer shows it and then subtracts one second per
        /// tick.
        /// </summary>
        private TimeSpan expiryTimeLeft;

        /// <summary>
        /// These abstract members are read inside this base constructor, before the derived
        /// constructor body runs, so their getters must not depend on state that the derived
        /// constructor sets.
        /// </summary>
        protected abstract string pageTitle { get; }
        protected abstract string headerTitle { get; }
        protected abstract FormattedString headerMessage { get; }
        protected abstract string dividerTitle { get; }
        protected abstract string confirmText { get; }

        protected abstract bool isAlternateEnabled { get; }
        protected abstract bool isConfirmEnabled { get; }
        protected abstract bool isConfirmVisible { get; }

        /// <summary>
        /// Each button getter is read once in the constructor and kept in a backing field; later
        /// enable and visibility changes go through those fields.
        /// </summary>
        protected abstract CustomButton alternateButton { get; }
        protected abstract CustomButton confirmButton { get; }

        protected virtual bool isAlternateConfirmEnabled { get { return false; } }
        protected virtual bool isAlternateConfirmVisible { get { return false; } }
        protected virtual bool isRequestButtonEnabled { get { return false; } }
        protected virtual bool isRequestButtonVisible { get { return false; } }
        /// <summary>
        /// By default this returns a new hidden button, which is placed in the layout but never
        /// shown unless a subclass overrides the visibility flags.
        /// </summary>
        protected virtual CustomButton alternateConfirmButton { get { return new CustomButton () { IsVisible = false }; } }
        protected virtual CustomButton requestButton { get { return new CustomButton () { IsVisible = false }; } }

        protected virtual double rewardAmount { get { return 0.0; } }
        /// <summary>
        /// Formats the reward as currency for the current culture, for example 12.5 becomes
        /// "$12.50" under a US culture. An amount of exactly 0.0 gives an empty string, which hides
        /// the reward badge.
        /// </summary>
        protected string rewardText
        {
            get
            {
                if (rewardAmount != 0.0)
                {
                    return String.Format ("{0:C}", rewardAmount);
                }

                return String.Empty;
            }
        }
        /// <summary>
        /// Lets a subclass force the empty notice to show even when the list has items.
        /// </summary>
        protected virtual bool isEmptyLayoutVisible { get { return false; } }

        /// <summary>
        /// Builds the whole view tree here: the header card, divider and empty notice go into the
        /// list header so they scroll with the rows, and the buttons sit below the list.
        /// </summary>
        public ConfirmationPage (string batch_id)
        {
            Title = pageTitle;

            batchId = batch_id;

            // The grid gives the title the star column and the reward badge the auto column at
            // column 1, row 0; the badge is visible only when rewardText is non-empty.
            var bannerCard = new CardView<StackLayout> (null)
            {
                Padding = 10,
                View = {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new Grid ()
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Padding = new Thickness (0, 5, 0, 0),
                            ColumnSpacing = 0,
                            RowSpacing = 0,
                            RowDefinitions = new RowDefinitionCollection ()
                            {
                                new RowDefinition () { Height = new GridLength(1, GridUnitType.Auto) },
                            },
                            ColumnDefinitions = new ColumnDefinitionCollection ()
                            {
                                new ColumnDefinition () { Width = new GridLength(1, GridUnitType.Star) },
                                new ColumnDefinition () { Width = new GridLength(1, GridUnitType.Auto) },
                            },
                            Children =
                            {
                                {
                                    new StackLayout()
                                    {
                                        Padding = new Thickness(10, 0),
                                        VerticalOptions = LayoutOptions.CenterAndExpand,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        Spacing = 0,
                                        Children =
                                        {
                                            (headerTitleLabel = new CustomLabel (UI.Styles.LabelSurveyTitle)
                                            {
                                                Text = headerTitle,
                                            }),
                                        },
                                    }
                                },
                                {
                                    (rewardLayout = new StackLayout ()
                                    {
                                        Padding = new Thickness (8,4),
                                        VerticalOptions = LayoutOptions.Start,
                                        HorizontalOptions = LayoutOptions.End,
                                        Orientation = StackOrientation.Vertical,
                                        MinimumWidthRequest = 160,
                                        BackgroundColor = UI.Highlight,
                                        Spacing = 0,
                                        Children =
                                        {
                                            (rewardLabel = new CustomLabel (UI.Styles.LabelBoldLarge)
                                            {
                                                TextColor = UI.White,
                                                Text = rewardText,
                                            }),
                                        },
                                        IsVisible = Utilities.IsValid (rewardText),
                                    }), 1, 0
                                }
                            },
                        },
                        (bonusStack = new BindableStackLayout (true)
                        {
                            Padding = new Thickness (10, 0, 10, 0),
                            Title = "Bonuses (Tap for details)",
                            ItemDataTemplate = new DataTemplate (typeof (BonusesCell)),
                            IsVisible = false,
                            GestureRecognizers =
                            {
                                new TapGestureRecognizer ()
                                {
                                    // Tapping the bonus list opens a BonusesPopup for this page
                                    // and waits for its Task to complete.
                                    Command = new Command (async () =>
                                    {
                                        var popup = new BonusesPopup (this);
                                        ShowPopup (popup);
                                        await popup.Task;
                                    })
                                }
                            },
                        }),
                        new ContentView ()
                        {
                            Padding = new Thickness(10, 10, 10, 0),
                            Content = (headerMessageLabel = new CustomLabel (NamedSize.Medium)
                            {
                                FormattedText = headerMessage,
                            }),
                        },
                        (expiryLayout = new ContentView ()
                        {
                            Padding = new Thickness(10, 0, 10, 10),
                            Content = (expiryCountDown = new CustomLabel (NamedSize.Medium)
                            {
                                Style = UI.Styles.LabelBoldCondensedLarge,
                                TextColor = UI.Red,
                            }),
                            IsVisible = false,
                        }),
                    },
                },
            };

            // Hidden until loading starts; the Appearing handler then shows it with a loading
            // caption.
            divider = new CustomDivider (dividerTitle, false, true)
            {
                IsVisible = false,
            };

            // Protected so subclasses can change the wording of the empty notice.
            emptyLabel = new CustomLabel (UI.Styles.LabelMedium)
            {
                Text = "It doesn't appear that these assignments are available anymore.",
                HorizontalTextAlignment = TextAlignment.Center
            };

            emptyLayout = new StackLayout()
            {
                Padding = new Thickness (10,15),
                IsVisible = false,
                Children =
                {
                    new StackLayout()
                    {
                        Padding = 0,
                        Spacing = 2,
                        Children =
                        {
                            emptyLabel,
                        },
                    }
                }
            };

            var headerLayout = new StackLayout ()
            {
                Padding = 0,
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    bannerCard,
                    divider,
                    emptyLayout
                }
            };

            // Using the list header keeps the banner, divider and empty notice scrolling together
            // with the assignment rows.
            listView.Header = headerLayout;

            // Every cell the template creates subscribes to OnActionTapped and is recorded in
            // assignmentCells, so SetAssignmentContexts can unsubscribe it before rebinding. The
            // field initializer has already run, so that list exists here.
            listView.ItemTemplate = new DataTemplate(() =>
            {
                SimpleAssignmentCell<T> assignmentCellLocal = new SimpleAssignmentCell<T>();
                assignmentCellLocal.OnActionTapped += OnActionTapped;
                assignmentCells.Add (assignmentCellLocal);
                return assignmentCellLocal;

            });

            listView.ItemTapped += async (sender, e) =>
            {
                // Clearing the selection removes the row highlight after each tap.
                listView.SelectedItem = null;

                // A null event argument or item leaves assignmentContext null, and the check below
                // then skips it.
                T assignmentContext = (T)e?.Item;

                if ( assignmentContext?.assignment != null )
                {
                    DisableUi();

                    // Used as the menu title when the assignment has no place or the place has no
                    // name.
                    string title = assignmentContext.assignment.place?.name ?? "Choose an option...";

                    AssignmentAction action = await assignmentContext.DisplayContextMenu (title, this);

                    if (action != null)
                    {
                        // A true result means the assignments changed; the same list instance is
                        // passed back so the rows are rebuilt.
                        if (await action.OnActionSelected (assignmentContext.assignment, this))
                        {
                            SetAssignmentContexts (assignmentContexts);
                        }
                    }

                    EnableUi ();
                }
            };

            _alternateButton = alternateButton;
            _confirmButton = confirmButton;
            _alternateConfirmButton = alternateConfirmButton;
            _requestButton = requestButton;

            // Only the alternate and confirm buttons share this horizontal bar; the
            // alternate-confirm and request buttons are stacked above it.
            var buttonBar = new StackLayout ()
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = !App.IsAndroid ? UI.DarkGreen : Color.Transparent,
                Spacing = 1,
                Children =
                {
                    _alternateButton,
                    _confirmButton,
                },
            };
            // Outside Android, transparent 1-unit boxes with EndAndExpand push the buttons to the
            // bottom. On Android the list and its container fill the remaining height instead.
            if (!App.IsAndroid)
            {

                Content = new StackLayout ()
                {
                    Padding = 0,
                    Spacing = 0,
                    Children =
                    {
                        new ContentView () { Content = listView, Padding = 0, },
                        new BoxView (){ Color = Color.Transparent, HeightRequest = 1, VerticalOptions = LayoutOptions.EndAndExpand },
                        _alternateConfirmButton,
                        _requestButton,
                        new BoxView (){ Color = !App.IsAndroid ? UI.DarkGreen : Color.Transparent, HeightRequest = 1, VerticalOptions = LayoutOptions.EndAndExpand },
                        buttonBar,
                    },
                };

            }
            else
            {
                listView.VerticalOptions = LayoutOptions.FillAndExpand;
                Content = new StackLayout () {
                    Padding = 0, 

                    Spacing = 0,
                    Children = {
                        new ContentView () 
                        { 
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Padding = 0,
                            Content = listView,
                        },
                        _alternateConfirmButton,
                        _requestButton,
                        new BoxView(){ Color = !App.IsAndroid ? UI.DarkGreen : Color.Transparent, HeightRequest = 1, VerticalOptions = LayoutOptions.End},
                        buttonBar, 
                    }
                };
            }

            // Loads only while init is false; the empty notice is re-evaluated on every
            // appearance.
            Appearing += async (sender, e) =>
            {
                if (!init)
                {
                    if (divider != null)
                    {
                        divider.Text = "LOADING ASSIGNMENTS...";
                        divider.IsVisible = true;
                    }
                    DisableUi ();
                    init = true;

                    // The UI stays disabled and the divider shows the loading caption while this
                    // call is awaited.
                    var assignments = await GetAssignments (batchId);
                    // With no items, init is reset so the next appearance retries; the empty
                    // result is still bound below.
                    if (!assignments.HasItems ())
                    {
                        init = false;
                    }

                    var contexts = assignments.Select((arg) =>
                    {
                        var context = new T ();
                        context.assignment = arg;
                        return context;
                    }).ToList ();

                    SetAssignmentContexts (contexts);

                    EnableUi ();
                }
                UpdateEmptyVisibility ();
            };
        }

        /// <summary>
        /// Starts the countdown only when endTime lies in the future. ToLocalTime treats a DateTime
        /// of unspecified kind as UTC. Exceptions are swallowed, leaving the countdown hidden.
        /// </summary>
        protected void ShowExpiryTimer (DateTime endTime)
        {
            try
            {
                if (endTime.ToLocalTime () > DateTime.Now.ToLocalTime ())
                {
                    // Device.StartTimer calls OnTimer every second for as long as it returns true.
                    // The first tick comes one second later, after expiryTimeLeft has been set on
                    // the next line.
                    Device.StartTimer (TimeSpan.FromSeconds (1), OnTimer);
                    expiryTimeLeft = endTime.ToLocalTime () - DateTime.Now.ToLocalTime ();
                    expiryLayout.IsVisible = true;
                }
            }
            catch {}
        }

        /// <summary>
        /// Shows the remaining time, then counts down by one second. When every component has
        /// reached zero or below, it shows "Offer Expired" and returns false, which stops the
        /// timer. For example, 00:00:01 is shown, becomes zero, and the next tick ends the
        /// countdown.
        /// </summary>
        private bool OnTimer ()
        {
            if (expiryTimeLeft.Days <= 0 && expiryTimeLeft.Hours <= 0 && expiryTimeLeft.Minutes <= 0 && expiryTimeLeft.Seconds <= 0)
            {
                expiryCountDown.Text = "Offer Expired";
                // Re-evaluates the empty notice once the offer ends.
                UpdateEmptyVisibility();
                return false;
            }

            // Each of "hh", "mm" and "ss" formats only its own component of the TimeSpan, so the
            // days part is not shown.
            expiryCountDown.Text = $"Offer Expires in: {expiryTimeLeft.ToString ("hh")}:{expiryTimeLeft.ToString ("mm")}:{expiryTimeLeft.ToString ("ss")}";

            expiryTimeLeft = expiryTimeLeft.Subtract (new TimeSpan (0, 0, 1));

            return true;
        }

        /// <summary>
        /// A null or empty list leaves the bonus stack as it was; this method only ever makes it
        /// visible.
        /// </summary>
        protected void ShowBonuses (List<AssignmentBonusModel> bonuses)
        {
            if (bonuses != null && bonuses.Count > 0)
            {
                bonusStack.ItemsSource = bonuses;
                bonusStack.IsVisible = true;
            }
        }

        /// <summary>
        /// The default fetches the batch from App.Api; subclasses can override it to load from
        /// somewhere else.
        /// </summary>
        protected virtual async Task<List<AssignmentModel>> GetAssignments (string batchId)
        {
            return await App.Api.GetAssignments(batchId);
        }

        /// <summary>
        /// Does nothing unless the context has an action. When the preferred action returns true,
        /// the list is rebuilt and AssignmentContextChanged is raised.
        /// </summary>
        public async Task OnActionTapped (T assignmentContext)
        {
            if (assignmentContext.has_action)
            {
                DisableUi ();
                if (await assignmentContext.preferred_action.OnActionSelected (assignmentContext.assignment, this))
                {
                    SetAssignmentContexts (assignmentContexts);
                    AssignmentContextChanged?.Invoke ();
                }
                EnableUi ();
            }
        }

        /// <summary>
        /// The cells created by the item template since the last rebind; it is cleared on every
        /// rebind.
        /// </summary>
        List<SimpleAssignmentCell<T>> assignmentCells = new List<SimpleAssignmentCell<T>> ();
        /// <summary>
        /// Detaches and forgets the current cells, then sets ItemsSource to null before assigning
        /// the list. This makes the list rebuild even when the same list instance is passed in, and
        /// the new cells re-register through the template. The divider also changes from the
        /// loading caption back to dividerTitle.
        /// </summary>
        protected virtual void SetAssignmentContexts (List<T> assignmentContexts)
        {
            this.assignmentContexts = assignmentContexts;

            if (assignmentCells.HasItems())
            {
                foreach (var x in assignmentCells)
                {
                    x.OnActionTapped -= OnActionTapped;
                }
                assignmentCells.Clear();
            }

            if (listView != null)
            {
                listView.ItemsSource = null;
                listView.ItemsSource = this.assignmentContexts;
            }

            if (divider != null)
            {
                divider.Text = dividerTitle;
            }
        }

        /// <summary>
        /// Shows the notice when there are no contexts, including before the first load when the
        /// list is null, or when the subclass forces it.
        /// </summary>
        protected virtual void UpdateEmptyVisibility ()
        {
            if (emptyLayout != null)
            {
                emptyLayout.IsVisible = !assignmentContexts.HasItems() || isEmptyLayoutVisible;
            }
        }

        /// <summary>
        /// Restores the list and re-reads the subclass flags for the alternate, confirm and
        /// alternate-confirm buttons. The request button is left to UpdateRequestButtonUi and
        /// EnableRequestButton.
        /// </summary>
        protected void EnableUi ()
        {
            if (listView != null)
            {
                listView.IsEnabled = true;
                listView.Opacity = 1.0;
            }

            if (_alternateButton != null)
            {
                _alternateButton.IsEnabled = isAlternateEnabled;
            }

            if (_confirmButton != null)
            {
                _confirmButton.IsEnabled = isConfirmEnabled;
                _confirmButton.IsVisible = isConfirmVisible;
            }

            if (_alternateConfirmButton != null)
            {
                _alternateConfirmButton.IsEnabled = isAlternateConfirmEnabled;
                _alternateConfirmButton.IsVisible = isAlternateConfirmVisible;
            }
        }

        /// <summary>
        /// Dims the list to half opacity and disables all four buttons, including the request
        /// button, which EnableUi does not re-enable.
        /// </summary>
        protected void DisableUi ()
        {
            if (listView != null)
            {
                listView.IsEnabled = false;
                listView.Opacity = 0.5;
            }

            if (_alternateButton != null)
            {
                _alternateButton.IsEnabled = false;
            }

            if (_confirmButton != null)
            {
                _confirmButton.IsEnabled = false;
            }

            if (_alternateConfirmButton != null)
            {
                _alternateConfirmButton.IsEnabled = false;
            }

            if (_requestButton != null)
            {
                _requestButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Applies the subclass request-button flags. A visible request button hides the
        /// alternate-confirm button, so the two never show together; the alternate button is also
        /// refreshed from isAlternateEnabled.
        /// </summary>
        protected void UpdateRequestButtonUi ()
        {
            if (_requestButton != null)
            {
                _requestButton.IsEnabled = isRequestButtonEnabled;

                _requestButton.IsVisible = isRequestButtonVisible;

                if (_requestButton.IsVisible)
                {
                    _alternateConfirmButton.IsVisible = false;
                }
            }

            _alternateButton.IsEnabled = _alternateButton != null && isAlternateEnabled;
        }

        /// <summary>
        /// Turns the request button off directly, regardless of isRequestButtonEnabled.
        /// </summary>
        protected void DisableRequestButton ()
        {
            if (_requestButton != null)
            {
                _requestButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Turns the request button on directly, regardless of isRequestButtonEnabled.
        /// </summary>
        protected void EnableRequestButton ()
        {
            if (_requestButton != null)
            {
                _requestButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Pushes the current header title, message, reward and confirm text from the subclass
        /// properties into the existing controls; enabled states are left alone.
        /// </summary>
        protected virtual void UpdateUi ()
        {
            if (headerTitleLabel != null)
            {
                headerTitleLabel.Text = headerTitle;
            }

            if (headerMessageLabel != null)
            {
                headerMessageLabel.FormattedText = headerMessage;
            }

            if (rewardLayout != null)
            {
                rewardLayout.IsVisible = Utilities.IsValid (rewardText);
            }

            if (rewardLabel != null)
            {
                rewardLabel.Text = rewardText;
            }

            if (_confirmButton != null)
            {
                _confirmButton.Text = confirmText;
            }
        }

        /// <summary>
        /// Pops only when the page is attached to a parent. Any failure is logged as a warning and
        /// not rethrown.
        /// </summary>
        protected async Task PopPage()
        {
            try
            {
                if (Parent != null)
                {
                    await Navigation.PopAsync(App.ShouldAnimate);
                }
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException (e, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }
    }
}
