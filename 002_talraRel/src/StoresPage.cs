/*
 * Lists every place from the shared survey data as a flat list of store rows, one StoreContext per
 * place. The constructor wires the map button, the row template, the selection handler and the
 * empty view. UpdateSurveyDisplay rebuilds the rows on the main thread when surveys are updated or
 * synced or the app returns to the foreground. The sync event is subscribed only while the page is
 * shown, and leaving the page also drops the recorded cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class StoresPage : TabPage
    {
        /// <summary>
        /// Rows are ungrouped StoreContext items shown by StoreCell.
        /// </summary>
        public CustomListView listView = new CustomListView(typeof(StoreCell), false) { HasUnevenRows = false, VerticalOptions = LayoutOptions.FillAndExpand, DisableLongClick = true };
        private EmptyHeaderView empty = new EmptyHeaderView() { Title = "NO STORES AVAILABLE", Description = "If you should have stores available, please make sure you have a good signal and tap the refresh icon.", IsVisible = false };
        /// <summary>
        /// Cells built by the item template; emptied before each rebind and on Disappearing.
        /// </summary>
        private IList<StoreCell> storeCells = new List<StoreCell>();
        private TimeTrackingHelper trackingHelper = new TimeTrackingHelper();
        public StoresPage()
        {
            Title = "Available Stores";
            Icon = "allprojects.png";

            // Starts a refresh unless one is running; bound to the list's refresh and, outside
            // Android, to taps on the empty view.
            Command command = new Command(async () =>
            {
                if (!IsRefreshing)
                {
                    await DoRefresh();
                }
            });

            ToolbarItem map = new ToolbarItem("Map", "globe_toolbar.png", () => { }, ToolbarItemOrder.Default);
            map.Command = new CustomCommand(async () =>
            {
                await Navigation.PushModalAsync(new NavigationPage(new MapPage(null, true, HomePage.HomeTab.PROJECTS))
                {
                    BarTextColor = UI.White,
                    BarBackgroundColor = UI.Highlight,
                    BackgroundColor = UI.White
                }, animated: App.ShouldAnimate);
            });
            ToolbarItems.Add(map);

            listView.ItemTemplate = new DataTemplate(() =>
            {
                var cell = new StoreCell();
                storeCells.Add(cell);
                return cell;
            });

            // Selection acts as a tap: it is cleared at once and ignored during a refresh, and the
            // list stays disabled while the row's preferred action runs. A row without an action
            // just re-enables the list.
            listView.ItemSelected += async (object sender, SelectedItemChangedEventArgs e) =>
            {
                listView.SelectedItem = null;
                if (IsRefreshing)
                {
                    return;
                }

                listView.IsEnabled = false;
                if (e.SelectedItem != null)
                {
                    var placeContext = e.SelectedItem as StoreContext;
                    if (placeContext != null && placeContext.has_action)
                    {
                        await placeContext.preferred_action.OnActionSelected(placeContext.place, this);
                    }
                }
                listView.IsEnabled = true;
            };

            listView.IsPullToRefreshEnabled = false;
            listView.RefreshCommand = (command);
            
            // The empty view refreshes on tap only when not running on Android.
            if (!App.IsAndroid)
            {
                var recognizer = new TapGestureRecognizer();
                recognizer.Command = command;
                empty.GestureRecognizers.Add(recognizer);
            }
            tabContent.Children.Add(empty);
            tabContent.Children.Add(listView);

            // Subscribing on Appearing and removing on Disappearing keeps the static sync event
            // from reaching this page while it is hidden.
            Appearing += (object sender, EventArgs e) =>
            {
                SurveyListModel.OnSurveysSyncedEvent += OnSurveysUpdatingEnd;
                trackingHelper.Start(this);
            };

            Disappearing += (object sender, EventArgs e) =>
            {
                SurveyListModel.OnSurveysSyncedEvent -= OnSurveysUpdatingEnd;
                if (storeCells != null)
                {
                    storeCells.Clear();
                }
                trackingHelper.Stop();
            };

        }
        protected override void OnSurveysUpdated()
        {
            UpdateSurveyDisplay();
        }

        /// <summary>
        /// Rebuilds only once survey data is loaded; on Android the old source is removed before
        /// the new one is bound.
        /// </summary>
        private void UpdateSurveyDisplay()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (App.Surveys != null)
                {
                    if (storeCells != null)
                    {
                        storeCells.Clear();
                    }
                    if (App.IsAndroid)
                    {
                        listView.ItemsSource = null;
                    }

                    var groups = GetContextGroups();
                    listView.ItemsSource = groups;
                    // Example: with no combined places the sequence has no items, so the list is
                    // hidden and the empty view shown.
                    listView.IsVisible = groups.HasItems();
                    empty.IsVisible = !listView.IsVisible;
                }
            });
        }


        /// <summary>
        /// Returns a deferred LINQ projection, so new StoreContext objects are created on each
        /// enumeration, including the HasItems check and the list's own reading.
        /// </summary>
        IEnumerable<StoreContext> GetContextGroups()
        {
            var Places = App.Surveys.GetCombinedPlaces();
            return Places.Select(x => new StoreContext() { place = x });
        }

        /// <summary>
        /// Unlike the requests page, this rebuilds after every sync with no background check.
        /// </summary>
        private void OnSurveysUpdatingEnd(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateSurveyDisplay();
            });
        }

        protected override void OnEnterForeground(App sender)
        {
            base.OnEnterForeground(sender);
            UpdateSurveyDisplay();
        }

        /// <summary>
        /// Dims the list and empty view to half opacity and blocks taps; pull-to-refresh is turned
        /// off only on Android.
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
        /// Clears both refresh flags, restores full opacity and turns pull-to-refresh on, which
        /// starts off in the constructor.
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
    }
}
