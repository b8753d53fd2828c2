/*
 * Shows the user's requested projects as a grouped list, one group per shift header, rebuilt from
 * the app-wide survey data whenever something changes. The constructor wires the header and row
 * templates, the selection handler, the empty view and the page lifecycle. UpdateSurveyDisplay
 * regathers the groups using the shared collapse filters and per-title sorts, clears the recorded
 * cells and rebinds the list. The templates record each cell they build, so a once-a-second timer
 * can refresh their times and survey-update events can show or hide each row's updating notice.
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
    public class RequestsPage : TabPage
    {
        /// <summary>
        /// Bound in UpdateSurveyDisplay to SimpleGrouping&lt;ShiftModel, SurveyPlaceContext&gt;
        /// groups, with SurveyPlaceCell rows under ShiftHeaderCell headers.
        /// </summary>
        public CustomListView listView = new CustomListView(typeof(SurveyPlaceCell), true) { HasUnevenRows = false, VerticalOptions = LayoutOptions.FillAndExpand };
        /// <summary>
        /// Shown instead of the list when no groups are gathered; tapping it runs the same refresh
        /// command as the list.
        /// </summary>
        private EmptyHeaderView empty = new EmptyHeaderView() { Title = "NO CURRENT REQUESTS", Description = "If you are looking for projects to request, tap the \"Available Projects\" tab to view all available projects.", IsVisible = false };
        /// <summary>
        /// Every row cell built by the item template, so the timer and update notices can reach it;
        /// emptied by ClearCells before each rebind and on Disappearing.
        /// </summary>
        private IList<SurveyPlaceCell> requestCells = new List<SurveyPlaceCell>();
        private IList<ShiftHeaderCell> headerCells = new List<ShiftHeaderCell>();
        /// <summary>
        /// Collapse state by shift title: holds the first ShiftModel tapped for each title, whose
        /// collapsed flag later taps toggle; passed to the group gathering on every rebuild.
        /// </summary>
        private List<ShiftModel> filters = new List<ShiftModel>();
        private TimeTrackingHelper trackingHelper = new TimeTrackingHelper();

        public RequestsPage()
        {
            Title = "Requested";
            Icon = "requestedprojects.png";
            // The sort dictionary lives on the shared survey list rather than on this page; it is
            // created only when surveys are loaded and have none yet, and the sort handler below
            // indexes it directly.
            if (App.Surveys != null && App.Surveys.requests_sorts == null)
            {
                App.Surveys.requests_sorts = new Dictionary<string, SurveyPlaceSort>();
            }

            // Skips a new refresh while one is running; bound both to the list's refresh and to
            // taps on the empty view.
            Command command = new Command(async () =>
            {
                if (!IsRefreshing)
                {
                    await DoRefresh();
                }
            });

            // Created with an empty callback, then given a command that opens the map modally on
            // the requests tab.
            ToolbarItem map = new ToolbarItem("Map", "globe_toolbar.png", () => { }, ToolbarItemOrder.Default);
            map.Command = new CustomCommand(async () =>
            {
                await Navigation.PushModalAsync(new NavigationPage(new MapPage(null, true, HomePage.HomeTab.REQUESTS))
                {
                    BarTextColor = UI.White,
                    BarBackgroundColor = UI.Highlight,
                    BackgroundColor = UI.White
                });
            });
            ToolbarItems.Add(map);

            // Each header reads the ShiftModel key of its bound grouping; a null grouping gives a
            // null shift, which both tap handlers ignore.
            listView.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var view = new ShiftHeaderCell() { contextFromBinding = (object bindingContext) =>
                {
                    var grouping = (Model.SimpleGrouping<ShiftModel, SurveyPlaceContext>)bindingContext;
                    return grouping?.Key;
                }};
                // The first tap on a title toggles that header's shift and stores it in filters;
                // later taps toggle the stored copy. For example, a new title goes from expanded
                // to collapsed and is added, and a second tap finds it and sets it back.
                view.OnCollapseTapGesture += (shift) =>
                {
                    if (shift != null)
                    {
                        var filter = filters.FirstOrDefault(x => x != null && x.title == shift.title);
                        if (filter != null)
                        {
                            filter.collapsed = !filter.collapsed;
                        }
                        else
                        {
                            shift.collapsed = !shift.collapsed;
                            filters.Add(shift);
                        }
                        UpdateSurveyDisplay();
                    }
                };

                view.OnSortTapGesture += (shift) =>
                {
                    if (shift != null)
                    {
                        // Toggles the sort between distance and due date only. A title seen
                        // for the first time flips from the shift's current sort, so a shift
                        // showing distance becomes due date.
                        if (App.Surveys.requests_sorts.ContainsKey(shift.title))
                        {
                            App.Surveys.requests_sorts[shift.title] = (App.Surveys.requests_sorts[shift.title] == SurveyPlaceSort.distance ? SurveyPlaceSort.due_date : SurveyPlaceSort.distance);
                        }
                        else
                        {
                            shift.sort = shift.sort == SurveyPlaceSort.distance ? SurveyPlaceSort.due_date : SurveyPlaceSort.distance;
                            App.Surveys.requests_sorts.Add(shift.title, shift.sort);
                        }
                        UpdateSurveyDisplay();
                    }
                };

                // Recorded so the timer can update its time; cleared with the rows in ClearCells.
                headerCells.Add(view);

                return view;
            });

            // Selection acts as a tap: it is cleared at once so the same row can be tapped again,
            // and the list's IsEnabled flag keeps a second tap from starting while this one is
            // awaiting.
            listView.ItemSelected += async (object sender, SelectedItemChangedEventArgs e) =>
            {
                var placeContext = e.SelectedItem as SurveyPlaceContext;
                var surveyPlace = placeContext?.survey_place;
                if (listView != null)
                {
                    listView.SelectedItem = null;
                }
                if (!listView.IsEnabled)
                {
                    return;
                }
                listView.IsEnabled = false;

                if (IsRefreshing)
                {
                    return;
                }
                // A row with no place or survey re-enables the list and does nothing else.
                if (surveyPlace == null || surveyPlace.place == null || surveyPlace.survey == null)
                {
                    listView.IsEnabled = true;
                    return;
                }
                // Only for a place that is available and not started. Connectivity is checked only
                // when the survey reports an update, so an up-to-date survey goes straight to the
                // action sheet.
                if (surveyPlace.place.IsAvailableAndNotStarted(surveyPlace.survey, App.Responses))
                {
                    UI.Busy(this);
                    bool localIsConnected = surveyPlace.survey.update_available;
                    if (localIsConnected)
                    {
                        localIsConnected = await App.Api.IsConnected();
                    }

                    if (localIsConnected)
                    {
                        UI.NotBusy(this);
                        // "Update Now" refreshes with the update flag and returns without the
                        // action sheet; "Continue Anyways" falls through to it.
                        var shouldUpdate = await DisplayAlert("Project Update Available", "Please update this project before starting a new store.", "Update Now", "Continue Anyways");
                        if (shouldUpdate)
                        {
                            await DoRefresh(true);
                            listView.IsEnabled = true;
                            return;
                        }
                        else
                        {
                            listView.IsEnabled = true;
                        }
                    }
                    else
                    {
                        UI.NotBusy(this);
                    }
                }
                // The action sheet reports whether it changed anything; only then is the list
                // rebuilt.
                var updatedDisplay = await PlaceClickUtilities.ShowActionSheet(this, surveyPlace.survey, surveyPlace.place, "My Requests Page", false, surveyPlace.is_parent);
                if (updatedDisplay)
                {
                    UpdateSurveyDisplay();
                }
                listView.IsEnabled = true;
            };

            // Each row subscribes this page's action and info handlers and is recorded, so
            // ClearCells can unsubscribe it before the cell is dropped.
            listView.ItemTemplate = new DataTemplate(() =>
            {
                var view = new SurveyPlaceCell();
                view.OnActionTapped += OnActionTapped;
                view.OnInfoTapped += OnInfoTapped;
                requestCells.Add(view);
                return view;
            });

            // Pull-to-refresh starts off and is switched on by Enable.
            listView.IsPullToRefreshEnabled = false;
            listView.RefreshCommand = (command);

            var recognizer = new TapGestureRecognizer();
            recognizer.Command = command;
            empty.GestureRecognizers.Add(recognizer);
            tabContent.Children.Add(empty);
            tabContent.Children.Add(listView);

            // Leaving the page clears the recorded cells, removes the static event subscriptions
            // pointing at this page, and stops the cell timer and tracking.
            Disappearing += (object sender, EventArgs e) =>
            {
                ClearCells();
                API.OnSurveyUpdatesStartedEvent -= OnSurveysUpdatingStart;
                SurveyListModel.OnSurveysSyncedEvent -= OnSurveysUpdatingEnd;

                StopTimer();
                trackingHelper.Stop();
            };

            // Returning first applies the updates already in progress, then subscribes for later
            // ones, restarts the timer and rebuilds the list.
            Appearing += (object sender, EventArgs e) =>
            {
                OnSurveysUpdatingStart(API.ActiveSurveyUpdatesIds);
                API.OnSurveyUpdatesStartedEvent += OnSurveysUpdatingStart;
                SurveyListModel.OnSurveysSyncedEvent += OnSurveysUpdatingEnd;
                StartTimer();
                UpdateSurveyDisplay();

                trackingHelper.Start(this);
            };

            // Started here as well; a StartTimer call from Appearing while this timer still runs
            // only sets waitingForTimer.
            StartTimer();
        }

        /// <summary>
        /// Runs on the main thread because it changes cell views. A row's notice is shown when its
        /// survey id is in the list and hidden otherwise; a null list hides every notice, and rows
        /// with no survey are left unchanged.
        /// </summary>
        private void OnSurveysUpdatingStart(List<string> survey_ids)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!requestCells.HasItems())
                {
                    return;
                }
                survey_ids = survey_ids ?? new List<string>();

                foreach (var cell in requestCells)
                {
                    var surveyPlace = ((SurveyPlaceContext)cell?.BindingContext)?.survey_place;
                    if (surveyPlace != null && surveyPlace.survey != null)
                    {
                        cell.updatingNotice.IsVisible = survey_ids.Contains(surveyPlace.survey._id);
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds after a sync unless the app reports being in the background; with no DeviceInfo
        /// it rebuilds anyway.
        /// </summary>
        private void OnSurveysUpdatingEnd(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null)
        {
            if (App.DeviceInfo == null || !App.DeviceInfo.IsInBackground())
            {
                UpdateSurveyDisplay();
            }
        }

        protected override void OnSurveysUpdated()
        {
            if (App.DeviceInfo == null || !App.DeviceInfo.IsInBackground())
            {
                UpdateSurveyDisplay();
            }
        }

        /// <summary>
        /// Runs the row's preferred action with the list disabled and rebuilds only when the action
        /// returns true; a row with no action does nothing.
        /// </summary>
        public async Task OnActionTapped(SurveyPlaceContext surveyPlaceContext)
        {
            var action = surveyPlaceContext?.preferred_action;
            if (action != null)
            {
                if (listView != null)
                {
                    listView.IsEnabled = false;
                }
                if (await action.OnActionSelected(surveyPlaceContext.survey_place, this))
                {
                    UpdateSurveyDisplay();
                }
                if (listView != null)
                {
                    listView.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Same guard as row selection: clear the selection, skip when the list is already
        /// disabled, and disable it while the action sheet is open. A null place or survey is
        /// passed on as it is.
        /// </summary>
        public async Task OnInfoTapped(SurveyPlaceContext placeContext)
        {
            var place = placeContext?.survey_place?.place;
            var survey = placeContext?.survey_place?.survey;
            if (listView != null)
            {
                listView.SelectedItem = null;
            }
            if (listView == null || !listView.IsEnabled)
            {
                return;
            }
            listView.IsEnabled = false;
            bool isParent = placeContext?.survey_place != null && placeContext.survey_place.is_parent;
            if (await PlaceClickUtilities.ShowActionSheet(this, survey, place, "Survey Page", false, isParent))
            {
                UpdateSurveyDisplay();
            }
            
            listView.IsEnabled = true;
        }

        /// <summary>
        /// The handlers must be removed because the cells are dropped on each rebind; otherwise
        /// each old cell's events would still reference this page.
        /// </summary>
        private void ClearCells()
        {
            foreach (var cell in requestCells.AsNotNull())
            {
                cell.OnActionTapped -= OnActionTapped;
                cell.OnInfoTapped -= OnInfoTapped;
            }

            requestCells?.Clear();
            headerCells?.Clear();
        }

        /// <summary>
        /// Rebuilds the whole list on the main thread: loads responses if missing, gathers groups
        /// with the current filters and sorts, clears old cells, wraps each place in a
        /// SurveyPlaceContext whose slot predicate accepts only requested slots, and binds the
        /// result.
        /// </summary>
        private void UpdateSurveyDisplay()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (App.Surveys != null)
                { 
                    // The empty view shown here is overridden below, where visibility is set again
                    // from the group count.
                    if (!App.Surveys.has_assignments)
                    {
                        listView.IsVisible = false;
                        empty.IsVisible = true;
                    }

                    if (App.Responses == null)
                    {
                        App.Responses = await Model.Load<ResponseListModel>(true);
                    }

                    var groups = SurveyPlace.GatherAllRequestedCategories(filters, App.Surveys.requests_sorts);
                    var sectionsCount = groups.Count;
                    if (listView != null)
                    {
                        if (App.IsAndroid)
                        {
                            listView.ItemsSource = null;
                        }
                        ClearCells();

                        var placeContextGroups = groups.Select(x => 
                            new Model.SimpleGrouping<ShiftModel, SurveyPlaceContext>(
                                x.Key, 
                                x.AsNotNull().Select(y => new SurveyPlaceContext(y) { slotPredicate = slot => slot != null && slot.is_requested }).ToList()
                            )
                        ).ToList();

                        listView.ItemsSource = placeContextGroups;

                        // Reapplies the in-progress update notices to the recorded cells after
                        // rebinding.
                        OnSurveysUpdatingStart(API.ActiveSurveyUpdatesIds);

                        if (App.Api == null)
                        {
                            App.Api = new API();
                        }

                        // Example: three gathered groups show the list; zero groups hide it and
                        // show the empty view.
                        bool localHasAnything = sectionsCount > 0;
                        listView.IsVisible = localHasAnything;
                        empty.IsVisible = !listView.IsVisible;
                    }
                }
            });
        }
        /// <summary>
        /// True only when a filter exists for this title and is collapsed; a title never tapped
        /// counts as expanded.
        /// </summary>
        private bool IsFiltered(string categoryTitle)
        {
            var shift = filters.FirstOrDefault(x => x != null && x.title == categoryTitle);
            return shift != null && shift.collapsed;
        }


        protected override void OnEnterForeground(App sender)
        {
            base.OnEnterForeground(sender);
            UpdateSurveyDisplay();
        }

        /// <summary>
        /// Dims the list and empty view to half opacity and blocks their taps; pull-to-refresh is
        /// turned off only on Android.
        /// </summary>
        protected override void Disable()
        {
            base.Disable();

            Device.BeginInvokeOnMainThread(() =>
            {
                if (listView != null)
                {
                    listView.IsEnabled = false;
                    if (App.IsAndroid)
                    {
                        listView.IsPullToRefreshEnabled = false;
                        listView.IsRefreshing = false;
                    }
                    listView.Opacity = 0.5;
                }
                if (empty != null)
                {
                    empty.IsEnabled = false;
                    empty.Opacity = 0.5;
                }
            });
        }

        /// <summary>
        /// Clears both refresh flags, restores full opacity and turns pull-to-refresh on for every
        /// platform.
        /// </summary>
        protected override void Enable()
        {
            base.Enable();

            Device.BeginInvokeOnMainThread(() =>
            {
                IsRefreshing = false;
                listView.IsRefreshing = false;
                listView.IsEnabled = true;
                listView.Opacity = 1;
                empty.IsEnabled = true;
                empty.Opacity = 1;
                listView.IsPullToRefreshEnabled = true;
            });
        }

        /// <summary>
        /// The timer callback returns activeTimer, so setting it false ends the timer on its next
        /// tick; waitingForTimer records a start request made while a timer was running.
        /// </summary>
        private bool activeTimer = false;
        private bool waitingForTimer = false;
        private void StartTimer()
        {
            if (!activeTimer)
            {
                activeTimer = true;
                waitingForTimer = false;
                // Every second updates the time shown by each recorded row and header. A start
                // requested while running forces the timer back to active, so StartTimer followed
                // by StopTimer within one tick keeps it going.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    if (requestCells != null && listView != null)
                    {
                        foreach (var cell in requestCells)
                        {
                            cell.UpdateTime();
                        }
                    }
                    if (headerCells != null && listView != null)
                    {
                        foreach (var cell in headerCells)
                        {
                            cell.UpdateTime();
                        }
                    }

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
        /// Does not cancel at once; the timer ends when its next tick returns false.
        /// </summary>
        private void StopTimer()
        {
            activeTimer = false;
        }
    }
}
