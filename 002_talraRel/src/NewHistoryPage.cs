using Plugin.Toasts;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public class NewHistoryPage : CustomPage
    {
        CustomLabel lifetimeVisitsLabel;
        CustomListView historyList;

        AssignmentHistoryModel assignmentHistory;
        bool hasfirstLoadOccurred;
        bool downloadInProgress;
        StackLayout recentUploadLayout;
        CustomDivider recentUploadDivider;
        StackLayout recentUploadContainer;
        IToastNotificator notificator = DependencyService.Get<IToastNotificator>();

        public NewHistoryPage()
        {
            Title = "Assignment History";
            Icon = "history.png";

            ToolbarItem refresh = new ToolbarItem()
            {
                Text = "Refresh",
                Icon = new FileImageSource
                {
                    File = "reload.png",
                },
                Command = new Command(async () => await UpdateHistory()),
                Priority = 0,
                Order = ToolbarItemOrder.Default,
            };
            ToolbarItems.Add(refresh);

            lifetimeVisitsLabel = new CustomLabel(Xamarin.Forms.NamedSize.Large)
            {
                Text = "0 Store Assignments",
                Style = UI.Styles.PaymentVisitsLabel,
            };

            var headerInset = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = (double)12,

                Children =
                {
                    new CustomLabel(Xamarin.Forms.NamedSize.Large)
                    {
                        Text = $"Lifetime History",
                        Style = UI.Styles.PaymentEarningsLabel
                    },
                    lifetimeVisitsLabel
                }
            };

            historyList = new CustomListView(typeof(NewHistoryCell))
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.BackgroundGrey,
            };

            historyList.ItemTapped += async (sender, e) =>
            {
                var payout = (AssignmentHistoryEntryModel)e?.Item;

                historyList.SelectedItem = null;

                if (payout != null)
                {
                    await Navigation.PushAsync(new HistoryDetailPage(payout), App.ShouldAnimate);
                }
            };

            var recentUploadStatusTitle = new StackLayout()
            {
                Padding = 0d,
                Spacing = 0d,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Children =
                {
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = $"PAYMENT STATUS",
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        HorizontalTextAlignment = TextAlignment.End
                    },
                    new ContentView()
                    {
                        Padding = new Thickness(2),
                    },
                    new Image
                    {
                        Source = ImageSource.FromFile("ic_help_outline_white_36dp.png"),
                        HeightRequest = 20,
                        WidthRequest = 20
                    }
                },
                GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                        Command = new Command(async (view) => await Navigation.PushAsync(new PaymentStatusInfoPage(), App.ShouldAnimate)),
                    }
                }
            };

            var recentUploadProjectTitle = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.LightBlueGrey,
                Padding = new Thickness(7, 10),
                Spacing = 5,
                Children =
                {
                    new CustomLabel(UI.Styles.HistoryInvertTitle)
                    {
                        Text = $"PROJECT"
                    },
                }
            };

            recentUploadDivider = new CustomDivider("RECENT UPLOADS");
            recentUploadContainer = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
            };

            recentUploadLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                IsVisible = false,
                Children =
                {
                    recentUploadDivider,
                    recentUploadContainer
                }
            };

            Content = historyList;

            historyList.Header = new StackLayout()
            {
                Spacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children =
                {
                    headerInset,
                    recentUploadLayout,
                    new CustomDivider("FULL DETAILS"),
                    recentUploadProjectTitle,
                }
            };

#if !US_QA
            Appearing += async (sender, e) =>
            {
                if (!hasfirstLoadOccurred)
                {
                    await UpdateHistory();
                }
            };
#endif
        }

        async Task UpdateHistory()
        {
            hasfirstLoadOccurred = true;

            historyList.IsEnabled = false;
            UI.Busy(this);

            if (await App.Api.IsConnected())
            {
                assignmentHistory = await App.Api.GetAssignmentHistory();

                if (assignmentHistory != null && assignmentHistory.status_descriptions.HasItems())
                {
                    EarningsModel.PayoutModel.STATUS_DESCRIPTIONS = assignmentHistory.status_descriptions;
                }

                UpdateEarningsDisplay();
                UpdateEarningsList();
                UpdateRecentUploads();
            }
            else
            {
                UI.ShowConnectionMsg(this);
            }

            UI.NotBusy(this);
            historyList.IsEnabled = true;
        }

        void UpdateRecentUploads()
        {
            recentUploadContainer.IsVisible = false;
            recentUploadContainer.Children.Clear();

            recentUploadLayout.IsVisible = assignmentHistory != null && assignmentHistory.has_recent_uploads;

            if (assignmentHistory == null)
            {
                return;
            }

            foreach (var upload in assignmentHistory.recent_uploads)
            {
                var historyCell = new HistoryDetailCell();

                historyCell.View.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        await RestoreVisit(((HistoryDetailContext)historyCell.BindingContext)?.detail?.visit);
                    })
                });

                historyCell.OnActionTapped += OnActionTapped;

                recentUploadContainer.Children.Add(historyCell.View);

                historyCell.BindingContext = new HistoryDetailContext(upload, true);
            }

            recentUploadContainer.IsVisible = true;
        }

        public async Task OnActionTapped(HistoryDetailContext detailContext)
        {
            UI.Busy(this);
            historyList.IsEnabled = false;

            downloadInProgress = true;

            if (App.IsAndroid)
            {
                Content.Opacity = 0.5;
            }

            if (detailContext?.preferred_action != null)
            {
                if (await detailContext.preferred_action.OnActionSelected(detailContext.detail, this))
                {
                    UpdateRecentUploads();
                }
            }
            
            historyList.IsEnabled = true;
            downloadInProgress = false;

            if (App.IsAndroid)
            {
                Content.Opacity = 1f;
            }

            UI.NotBusy(this);
        }

        async Task RestoreVisit(VisitHistoryModel visit)
        {
            if (visit == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(visit.result_id))
            {
                return;
            }

            UI.Busy(this);
            historyList.IsEnabled = false;

            downloadInProgress = true;

            if (App.IsAndroid)
            {
                Content.Opacity = 0.5;
            }

            var success = await App.Api.RestoreResponse(visit.result_id, false, page: this, place_click_reference: "History Page");

            TrackingHelper.TrackEvent("HistoryPage", "Restore", "Response", new Dictionary<string, string>
            {
                { "response_id",  visit.result_id },
                { "success", $"{success}" }
            });

            if (success)
            {
                UpdateRecentUploads();
            }

            historyList.IsEnabled = true;
            downloadInProgress = false;

            if (App.IsAndroid)
            {
                Content.Opacity = 1f;
            }

            UI.NotBusy(this);
        }

        void UpdateEarningsList()
        {
            historyList.ItemsSource = null;

            if (assignmentHistory != null)
            {
                historyList.ItemsSource = assignmentHistory.entries;
            }

            return;
        }

        void UpdateEarningsDisplay()
        {
            if (assignmentHistory == null)
            {
                return;
            }

            lifetimeVisitsLabel.Text = $"{assignmentHistory.store_visits} Store Assignments";
        }
    }
}
