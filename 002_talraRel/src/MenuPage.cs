/*
 * Builds the slide-out menu for RootPage: a header with the user's picture, name, email and a
 * settings gear, above a grouped list of navigation entries with badges. MenuListData builds its
 * groups from App.User, App.Surveys, App.Responses and Settings when it is constructed, so a
 * refresh means assigning a new instance to Menu.ItemsSource. While the page is visible it listens
 * to several static update events and rebuilds the list when they fire, and it unsubscribes when
 * it disappears. Picking an item closes the menu and then either runs an action (logout, rating)
 * or creates the item's page type and passes it to RootPage.NavigateToPage.
 */
using talraRel.Controls;
using talraRel.Helpers;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Connectivity;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;

namespace talraRel
{
  public class MenuPage : CustomPage
   {
        /// <summary>
        /// Name, Email and profImage are created in the constructor and filled in again by
        /// SetHeaderText each time the user info changes.
        /// </summary>
        CustomLabel Name;
        CustomLabel Email;
        ImageCircle profImage;

        public ListView Menu { get; set; }

        /// <summary>
        /// The same filter list is passed to every MenuListData rebuild.
        /// </summary>
        List<MenuHeaderItem> filters = new List<MenuHeaderItem>();

        public MenuPage(RootPage root)
        {
            Icon = (FileImageSource)"menu.png";
            Title = "Menu";

        
            BackgroundColor = UI.Highlight;

            // Payment Center is shown unless payment_method is exactly "do_not_pay". A null
            // App.User gives null != "do_not_pay", so the entry is shown.
            var showPaymentCenter = App.User?.payment_method != "do_not_pay";

            Menu = new CustomListView(typeof(MenuCell), true, true)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White
            };


         

                profImage = new ImageCircle()
                {
                    WidthRequest = 50,
                    HeightRequest = 50,
                    Aspect = Aspect.AspectFill,
                    HorizontalOptions = LayoutOptions.Center,
                };

                // This sets the first picture; SetHeaderText reloads it from
                // App.ProfileImageString on every refresh.
                profImage.Source = ImageSource.FromFile(App.ProfileImageString);

                Name = new CustomLabel(UI.Styles.MenuTitle)
                { 
                    Text = "Welcome",
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    TextColor = UI.White
                };

                Email = new CustomLabel(UI.Styles.MenuSubTitle)
                { 
                    Text = "",
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    TextColor = UI.White
                };

                var imageStack = new StackLayout()
                {
                    BackgroundColor = UI.Highlight,
                    Spacing = 0,
                    Padding = new Thickness(0,0,10,0),
                    Children =
                    {
                        profImage
                    }
                };

             var textStack = new StackLayout()
                {
                    BackgroundColor = UI.Highlight,
                    Spacing = 0,
                    Children =
                    {
                        Name,
                        Email
                    }
                };

            Image settingsGear = new Image()
            {
                Source = ImageSource.FromFile("settings.png"),
                HeightRequest = 20,
                WidthRequest = 20,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand

            };

            ContentView settingsContainer = new ContentView()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                Padding = new Thickness(10),
                Content = settingsGear,
                BackgroundColor = UI.Highlight
            };

            // The menu is closed before SettingsPage is opened, so the new page isn't hidden
            // behind the drawer.
            var settingsTap = new TapGestureRecognizer()
            {
                Command = new Command((obj) =>
                {
                    root.IsPresented = false;
                    var settingsPage = new SettingsPage();
                    root.NavigateToPage(settingsPage);
                })
            };
            settingsContainer.GestureRecognizers.Add(settingsTap);

            // The list header holds three parts: a centred row of picture and name/email with 30
            // units of top padding, a row with the settings gear, and a horizontal border.
            Menu.Header = new StackLayout()
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = UI.Highlight,
                        Padding =  new Thickness(0,30,0,0),
                        Children =
                        {
                            new StackLayout()
                            {
                                HorizontalOptions = LayoutOptions.Center,
                                Orientation = StackOrientation.Horizontal,
                                BackgroundColor = UI.Highlight,
                                Children =
                                {
                                    imageStack,
                                    textStack
                                }
                            }
                        }
                    },

                    new StackLayout()
                    {
                        BackgroundColor = UI.Highlight,
                        Children =
                        {
                            settingsContainer
                        }
                    },

                    new BoxView()
                    {
                        Style = UI.Styles.BorderH
                    }

                }
            };


            Menu.GroupHeaderTemplate = new DataTemplate(() =>
            {

                return new MenuHeaderCell();
            });

            // Items are matched by lower-cased title, so a title in MenuListData that differs only
            // in case still hits the same branch.
            Menu.ItemSelected += async (sender, e) =>
            {

                var item = e.SelectedItem as MenuListItem;
  
                root.IsPresented = false;
                if (item != null)
                {
                    if (item.title.ToLower() == "logout")
                    {
                        // The page changes to UploadPage only when DoLogout reports success;
                        // otherwise the menu just closes.
                        if (await root.DoLogout()) {
                            root.NavigateToPage(new UploadPage());
                        }
                    }
                    else if (item.title.ToLower() == "rate us")
                    {
                        Utilities.OpenAppStoreUrl(true);
                    }
                    else if (item.title.ToLower() == "projects")
                    {
                        // The Projects item is created as a HomePage from its page type.
                        var project_page = (HomePage)Activator.CreateInstance(item.page);
                        root.NavigateToPage(project_page);
                    }
                    else if (item.title.ToLower() == "special offers")
                    {
                        // Special Offers ignores the item's AssignmentOfferSummaryPage type. It
                        // saves a routes-only project filter and opens a new HomePage on the
                        // projects tab.
                        talraRel.Helpers.Settings.ProjectFilters = new ProjectFilterModel
                        {
                            show_only = ProjectFilterModel.SHOW_ONLY.ROUTES
                        };
   
                        var homePage = new HomePage();
                        homePage.queueTab = HomePage.HomeTab.PROJECTS;
                        root.NavigateToPage(homePage);
                    }
                    else{
                        // Every other item is created with its parameterless constructor. The cast
                        // means the type must be a CustomPage. "Rate Us", whose type is plain
                        // Page, is handled earlier and never reaches this point.
                        CustomPage page = (CustomPage)Activator.CreateInstance(item.page);
                        root.NavigateToPage(page);
                    }

                    ((ListView)sender).SelectedItem = null;

                }
            };


            // iOS gets a 20-unit top inset, and Android gets none.
            var contents = new ContentView()
            {
                Padding = App.IsAndroid ? new Thickness(0, 0, 0, 0) : new Thickness(0, 20, 0, 0),
                BackgroundColor = UI.Highlight,
                Content = Menu
            };

            Content = contents;

            // The static events are joined on Appearing and left on Disappearing, so the menu only
            // rebuilds while it is shown. Each appearance also refreshes the header straight away.
            Appearing += (sender, e) =>
            {
                API.OnUserInfoChanged += SetHeaderText;
                ResponseListModel.OnResponseListUpdated += UpdateMenu;
                LearningCenterPage.OnLearningCenterUpdated += UpdateMenu;
                API.OnSurveysRefreshed += UpdateMenu;
                API.OnNewMessageCountChange += UpdateMenu;
                MessagesPage.OnMessagesRead += UpdateMenu;
                AssignmentOfferSummaryPage.OnSpecialOffersUpdated += UpdateMenu;
                AssignmentOfferPage.OnSpecialOffersUpdated += UpdateMenu;
                SetHeaderText();
            };

            Disappearing += (sender, e) =>
            {
                API.OnUserInfoChanged -= SetHeaderText;
                ResponseListModel.OnResponseListUpdated -= UpdateMenu;
                LearningCenterPage.OnLearningCenterUpdated -= UpdateMenu;
                API.OnSurveysRefreshed -= UpdateMenu;
                API.OnNewMessageCountChange -= UpdateMenu;
                MessagesPage.OnMessagesRead -= UpdateMenu;
                AssignmentOfferSummaryPage.OnSpecialOffersUpdated -= UpdateMenu;
                AssignmentOfferPage.OnSpecialOffersUpdated -= UpdateMenu;
            };

            Menu.ItemsSource = new MenuListData(showPaymentCenter, filters);

            // This MessagingCenter subscription is made once in the constructor, not tied to
            // Appearing. Profile updates are sent to the main thread before the header is touched.
            MessagingCenter.Subscribe<ProfilePage>(this, "onProfileUpdate", (profilePage) => {
                Device.BeginInvokeOnMainThread(() =>
                {
                    SetHeaderText();
                });
            });
        }




        /// <summary>
        /// If there is no user, the header keeps its "Welcome" and empty-email defaults and the
        /// menu isn't rebuilt.
        /// </summary>
        void SetHeaderText()
        {
            if (App.User == null)
                return;

            Name.Text = string.IsNullOrEmpty(App.User.full_name) ? "Welcome" : App.User.full_name;
            Email.Text = string.IsNullOrEmpty(App.User.email) ? "" : App.User.email;
            profImage.Source = ImageSource.FromFile(App.ProfileImageString);

            var showPaymentCenter = App.User?.payment_method != "do_not_pay";

            // ItemsSource is reset to null before the new MenuListData is assigned, so the list
            // drops the old groups before the new ones are bound.
            Menu.ItemsSource = null;
            Menu.ItemsSource = new MenuListData(showPaymentCenter, filters);
        }

        /// <summary>
        /// The rebuild is posted to the main thread, so this can be called from any of the
        /// subscribed events.
        /// </summary>
        void UpdateMenu()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Menu.ItemsSource = null;
                var showPaymentCenter = App.User?.payment_method != "do_not_pay";

                Menu.ItemsSource = new MenuListData(showPaymentCenter, filters);
            });
        }

        /// <summary>
        /// This overload accepts the SurveyListModel argument from events that send one, ignores
        /// it, and does the same rebuild.
        /// </summary>
        void UpdateMenu(SurveyListModel surveys)
        {
            UpdateMenu();
        }

        /// <summary>
        /// Holds one grouping per menu section, each pairing a MenuHeaderItem with its items. Badge
        /// values are read once when the list is built, so they only change after the list is
        /// rebuilt.
        /// </summary>
        public class MenuListData : List<Model.SimpleGrouping<MenuHeaderItem, MenuListItem>>
        {
            List<MenuHeaderItem> filters;
            public MenuListData(bool showPaymentCenter = true, List<MenuHeaderItem> filters = null)
            {
                // The caller's filter list is kept only if it has items; otherwise a new empty
                // list is used.
                this.filters = new List<MenuHeaderItem>();
                if (filters.HasItems())
                {
                    this.filters = filters;
                }

                // The Upload badge counts responses whose media or data is not yet uploaded. For
                // example, three responses where one lacks media and one lacks data give "2". The
                // Learning Center badge counts unread learning-center surveys. When App.Responses
                // or App.Surveys is null, the count is null and no badge is shown.
                List<MenuListItem> projectItems = new List<MenuListItem>
                    {
                        new MenuListItem("Projects", typeof(HomePage)),
                        new MenuListItem("Weekly Agenda", typeof(CalendarPage)),
                        new MenuListItem("Upload Assignments", typeof(UploadPage), App.Responses?
                            .responses?.Count(x => !x.media_uploaded || !x.data_uploaded).ToString(), UI.Red),
                        new MenuListItem("Learning Center", typeof(LearningCenterPage), App.Surveys?.surveys?
                            .Where(s => s.is_learning_center)?.Count(x => !x.is_read).ToString(), UI.Red),
                        new MenuListItem("Archived Projects", typeof(ArchivedProjectsPage))
                    };

                // Confirm Assignments appears only when there are confirmation requests, and its
                // badge shows how many.
                if (App.Surveys?.confirmation_requested_assignments.HasItems() == true)
                {
                    projectItems.Add(new MenuListItem("Confirm Assignments", typeof(AssignmentConfirmationPage), App.Surveys?.confirmation_requested_assignments?.Count().ToString(), UI.Red));

                }

                    // Special Offers appears when either active offers or active request clusters
                    // has items. Its badge is their sum, for example 2 offers plus 1 cluster gives
                    // "3".
                    if (App.Surveys?.ActiveOffers.HasItems() == true ||
                        App.Surveys?.ActiveRequestClusters.HasItems() == true)
                    {
                        projectItems.Add(new MenuListItem("Special Offers", typeof(AssignmentOfferSummaryPage),
                                (App.Surveys.ActiveOffers.Count + App.Surveys.ActiveRequestClusters.Count).ToString(), UI.Red));
                    }

                // Only the Projects header is marked as first. Because IsFiltered returns false,
                // each group is built expanded with all its items.
                Add(new Model.SimpleGrouping<MenuHeaderItem, MenuListItem>(new MenuHeaderItem("Projects", IsFiltered("Projects"), null, true),
                IsFiltered("Projects") ? new List<MenuListItem>() : projectItems));

                var settingsItems = new List<MenuListItem>
                    {
                        new MenuListItem("Messages", typeof(MessagesPage), talraRel.Helpers.Settings.NewMessageCount >= 10 ? "10+" : talraRel.Helpers.Settings.NewMessageCount.ToString(), UI.Red),
                        new MenuListItem("Refer a Friend", typeof(ReferralPage)),
                        new MenuListItem("My Profile", typeof(ProfilePage)),
                        new MenuListItem("Assignment History", typeof(NewHistoryPage))

                    };

                if (showPaymentCenter)
                {
                    // The Payment Center badge is "$" in the highlight colour when a payout is
                    // available. Otherwise it is "", which is neither null nor "0", so it is
                    // stored as an empty string.
                    settingsItems.Add(new MenuListItem("Payment Center", typeof(NewPaymentsPage), talraRel.Helpers.Settings.PayoutAvailable ? "$" : "", UI.Highlight));
                }

                Add(new Model.SimpleGrouping<MenuHeaderItem, MenuListItem>(new MenuHeaderItem("My Account & Settings", IsFiltered("My Account & Settings")),
                IsFiltered("My Account & Settings") ? new List<MenuListItem>() : settingsItems));

                Add(new Model.SimpleGrouping<MenuHeaderItem, MenuListItem>(new MenuHeaderItem("Problems & Feedback", IsFiltered("Problems & Feedback")),
                     IsFiltered("Problems & Feedback") ? new List<MenuListItem>() : new List<MenuListItem>
                                {
                                      new MenuListItem("Help", typeof(HelpPage)),
                                      new MenuListItem("Rate Us", typeof(Page))
                                }));
            }

            /// <summary>
            /// Returns false for every title, so no group is ever built collapsed or empty.
            /// </summary>
            bool IsFiltered(string categoryTitle)
            {
                return false;
            }

        }

        public class MenuHeaderItem
        {
            public string title { get; set; }
            public int? badgeCount { get; set; }
            public bool collapsed { get; set; }
            public bool isFirst { get; set; }

            /// <summary>
            /// A collapsed header shows "collapse.png", and an expanded one shows "expand.png".
            /// </summary>
            public string expandCollapsePath {

                get { return collapsed ? "collapse.png" : "expand.png"; }
            }

            public MenuHeaderItem(string title, bool isCollapsed = false, int? count = null, bool isFirst = false)
            {
                this.title = title;
                badgeCount = count;
                collapsed = isCollapsed;
                this.isFirst = isFirst;
            }
        }

        public class MenuListItem
        {
            public string title { get; set; }
            public Type page { get; set; }
            public string badgeCount { get; set; }
            public Color badgeColor { get; set; }

            /// <summary>
            /// The badge colour defaults to the default Color value when none is given.
            /// </summary>
            public MenuListItem(string title, Type page, string count = null, Color badgeColor = new Color())
            {
                this.title = title;
                this.page = page;
                // A null or "0" count is stored as null, so a zero count shows no badge. Other
                // strings such as "10+", "$" or "" are kept as they are.
                this.badgeCount = (count == null || count.Equals("0")) ? null : count;
                this.badgeColor = badgeColor;
            }
        }
    }
}
