/*
 * A tabbed home screen with assignments, requests and projects tabs, plus static entry points that
 * other code calls to open a screen from the home page. Each entry point either queues a callback
 * that the home page runs on its next Appearing event, or first forces a HomePage to the root of
 * the detail navigation stack and then acts at once. The static INSTANCE and tabIndex fields carry
 * the live page and the selected tab position across instances. Android always takes the queued
 * path, except in ShowRecommendedPlacesMap when navigateThroughRoot is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Helpers;
using Survey.Helper;
using Xamarin.Forms;
using Settings = talraRel.Helpers.Settings;

namespace talraRel
{
	public class HomePage : TabbedPage
	{
		/// <summary>
		/// Shared by every instance, so a newly built HomePage reopens at the tab position the
		/// previous one last showed; it starts at 0, the assignments tab.
		/// </summary>
		public static int tabIndex;
		/// <summary>
		/// Set in the constructor, so it always points at the most recently built HomePage, even
		/// one not yet on screen.
		/// </summary>
		public static HomePage INSTANCE;

		public enum HomeTab
		{
			ASSIGNMENTS,
			PROJECTS,
			REQUESTS,
			STORES
		}

		/// <summary>
		/// Applied through RequestTab on the next Appearing, and cleared whenever the user or code
		/// changes the current tab.
		/// </summary>
		public HomeTab? queueTab = null;

		public string pending_revision_id = null;
		/// <summary>
		/// Holds only one callback; a later call to Queue replaces any callback still waiting.
		/// </summary>
		public Func<HomePage, Task> pending_task = null;

		public static async Task ShowRecommendedProjectsMessage(string message)
		{
			if (!App.IsAndroid)
			{
				// Repeats until the first page of the detail stack is INSTANCE. Each pass pops to
				// the root and then installs a new HomePage, which also updates INSTANCE before
				// the next check.
				while (true)
				{
					var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

					if (INSTANCE != null && page == INSTANCE)
						break;

					await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

					App.RootPage.NavigateToPage(new HomePage());
				}
			}

			async Task action(HomePage homePage)
			{
				// DisplayAlert returns true when "Yes" is tapped, and only that answer opens the
				// recommended map.
				if (await homePage.DisplayAlert("We're Sorry!", message + "\n\nWould you like to see other stores in your area?", "Yes", "No"))
				{
					Settings.MapFilterPreference = "Recommended";
					homePage.RequestRecommendedMapsPage();
				}
			};

			if (App.IsAndroid)
				HomePage.Queue(task: action);
			else
				await action(HomePage.INSTANCE);

		}

		public static async Task ShowRecommendedPlacesMap(bool navigateThroughRoot = false)
		{
			void action(HomePage homePage)
			{
				Settings.MapFilterPreference = "Recommended";
				homePage.RequestRecommendedMapsPage();
			}

			// When navigateThroughRoot is true, even Android takes the direct path, and the pop to
			// root is not animated.
			if (App.IsAndroid && !navigateThroughRoot)
			{
				HomePage.Queue(task: (homePage) =>
				{
					Settings.MapFilterPreference = "Recommended";
					homePage.RequestRecommendedMapsPage();
					return Task.FromResult(true);
				});
			}
			else
			{
				while (true)
				{
					var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

					if (HomePage.INSTANCE != null && page == HomePage.INSTANCE)
						break;

					await App.RootPage.Detail.Navigation.PopToRootAsync(!navigateThroughRoot && App.ShouldAnimate);

					App.RootPage.NavigateToPage(new HomePage());
				}

				action(HomePage.INSTANCE);
			}
		}

		public static async Task ShowOffer(string batch_id)
		{
			Task HandoverToAndroidPage(HomePage homePage)
			{
				var prev_page = homePage?.Navigation?.NavigationStack?.LastOrDefault();

				// Skips the push when an offer page is already on top of the stack, so the same
				// offer is not stacked twice.
				bool already_in_location = prev_page != null && prev_page.GetType() == typeof(AssignmentOfferPage);

				if (already_in_location)
					return Task.CompletedTask;

				return homePage.Navigation.PushAsync(new AssignmentOfferPage(batch_id), App.ShouldAnimate);
			}

			if (App.IsAndroid)
				HomePage.Queue(task: HandoverToAndroidPage);
			else
			{
				// Loads the survey list before any navigation, so the offer page can use it.
				if (App.Surveys == null)
					App.Surveys = await Model.Load<SurveyListModel>();

				while (true)
				{

					var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

					if (HomePage.INSTANCE != null && page == HomePage.INSTANCE)
						break;

					await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

					App.RootPage.NavigateToPage(new HomePage());
				}

				if (HomePage.INSTANCE != null)
					await HomePage.INSTANCE.Navigation.PushAsync(new AssignmentOfferPage(batch_id), App.ShouldAnimate);
			}

		}

		public static async Task ShowNewAssignments(string batch_id)
		{
			async Task action(HomePage homePage)
			{
				await homePage.Navigation.PushAsync(new NewAssignmentsPage(batch_id), App.ShouldAnimate);
			};
			
			if (App.IsAndroid)
				HomePage.Queue(task: action);
			else
			{
				while (true)
				{
					var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

					if (HomePage.INSTANCE != null && page == HomePage.INSTANCE)
						break;

					await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

					App.RootPage.NavigateToPage(new HomePage());
				}

				if (HomePage.INSTANCE != null)
					await HomePage.INSTANCE.Navigation.PushAsync(new NewAssignmentsPage(batch_id), App.ShouldAnimate);
			}
		}

		public static async Task ShowAssignment(string assignment_id, bool showTab = false)
		{
			// A new HomePage is installed on every platform, which sets INSTANCE to it. The Queue
			// call below therefore attaches the callback to that new page, which runs it when the
			// page appears.
			App.RootPage?.NavigateToPage(new HomePage());

			// The id and flag are stored on the assignments tab before it is selected, so that tab
			// has them when it becomes current.
			Queue(task: async (homePage) => {
				(homePage.tabs[HomeTab.ASSIGNMENTS] as AssignmentsPage).pending_assignment_id = assignment_id;
                (homePage.tabs[HomeTab.ASSIGNMENTS] as AssignmentsPage).show_tab = showTab;
                homePage.RequestTab(HomeTab.ASSIGNMENTS);
			});
		}

		public static async Task ShowReferrals()
		{
            if (App.IsAndroid) {
                HomePage.Queue(async (homePage) => {
                    await homePage.Navigation.PushAsync(new ReferralPage(), App.ShouldAnimate);
                });
            } else {
                while (true) {
                    var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

                    if (INSTANCE != null && page == INSTANCE)
                        break;

                    await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

                    App.RootPage.NavigateToPage(new HomePage());
                }

                if (INSTANCE != null)
                    await INSTANCE.Navigation.PushAsync(new ReferralPage(), App.ShouldAnimate);
            }
        }

		public static async Task ShowPayments()
        {
            if (App.IsAndroid) {
                HomePage.Queue(async (homePage) => {
                    await homePage.Navigation.PushAsync(new NewPaymentsPage(), App.ShouldAnimate);
                });

            } else {
                while (true) {
                    var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

                    if (INSTANCE != null && page == INSTANCE)
                        break;

                    await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

                    App.RootPage.NavigateToPage(new HomePage());
                }

                if (INSTANCE != null)
                    await INSTANCE.Navigation.PushAsync(new NewPaymentsPage(), App.ShouldAnimate);

            }
        }

		public static async Task ShowMessages() {
            
            if (App.IsAndroid) {
                HomePage.Queue(async (homePage) => {
                    await homePage.Navigation.PushAsync(new MessagesPage(), App.ShouldAnimate);
                });
            } else {
                while (true) {
                    var page = App.RootPage?.Detail?.Navigation?.NavigationStack?.AsNotNull().FirstOrDefault();

                    if (INSTANCE != null && page == INSTANCE)
                        break;

                    await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);

                    App.RootPage.NavigateToPage(new HomePage());
                }

                if (INSTANCE != null)
                    await INSTANCE.Navigation.PushAsync(new MessagesPage(), App.ShouldAnimate);
            }

        
        }

		/// <summary>
		/// Holds no page for STORES, so only the three keys added in the constructor can be passed
		/// to RequestTab.
		/// </summary>
		Dictionary<HomeTab, CustomPage> tabs = new Dictionary<HomeTab, CustomPage>();
        
		public HomePage()
		{
			this.Title = "Projects";

			INSTANCE = this;

			tabs[HomeTab.ASSIGNMENTS] = new AssignmentsPage();
			tabs[HomeTab.REQUESTS] = new RequestsPage();
			tabs[HomeTab.PROJECTS] = new ProjectsPage();

			// The order of insertion sets the Children indices that tabIndex refers to: 0 is
			// assignments, 1 is requests and 2 is projects.
			Children.Add(tabs[HomeTab.ASSIGNMENTS]);
			Children.Add(tabs[HomeTab.REQUESTS]);
			Children.Add(tabs[HomeTab.PROJECTS]);

			CurrentPageChanged += (sender, e) =>
			{
				queueTab = null;
				tabIndex = ((HomePage)sender).Children.IndexOf(CurrentPage);

				// When no tab matches, FirstOrDefault returns a default pair, and its key is
				// ASSIGNMENTS, the first enum value.
				Settings.LastHomePageTab = tabs
					.FirstOrDefault(x => x.Value == CurrentPage)
					.Key;
			};

			SelectedItem = Children[tabIndex];

			Appearing += async (sender, e) =>
			{
				// Steps run in a fixed order. The tab position is recorded first, then any queued
				// tab is selected, then a pending revision is restored behind the busy indicator,
				// and the queued task runs last.
				tabIndex = ((HomePage)sender).Children.IndexOf(CurrentPage);

				if (queueTab != null)
				{
					RequestTab(queueTab.Value);
				}

				if (!string.IsNullOrEmpty(pending_revision_id))
				{
					UI.Busy(this);
					await App.Api.RestoreResponse(pending_revision_id);
					UI.NotBusy(this);
					pending_revision_id = null;
				}

				if (pending_task != null)
				{
					await pending_task(this);
					// Cleared only after the awaited task finishes, so a task queued while it runs
					// is discarded as well.
					pending_task = null;
				}
			};
		}

		public void RequestTab(HomeTab tab)
		{
			CurrentPage = tabs[tab];
		}

		public void RequestRecommendedMapsPage()
		{
			RequestTab(HomeTab.PROJECTS);

			// Switches to the projects tab first, so the modal map opens from that tab's
			// navigation. The push is not awaited.
			tabs[HomeTab.PROJECTS]?.Navigation?.PushModalAsync(
				new NavigationPage(new MapPage(null, true, HomeTab.PROJECTS, false, null, null))
				{
					BarTextColor = UI.White,
					BarBackgroundColor = UI.Highlight,
					BackgroundColor = UI.White
				},
				App.ShouldAnimate
			);
		}

		public static void Queue(Func<HomePage, Task> task)
		{
			// With no HomePage yet, a new one is built with the task preset, and the task runs
			// when that page first appears.
			if (INSTANCE == null)
			{
				App.RootPage?.NavigateToPage(new HomePage
				{
					pending_task = task
				});
			}
			else
				INSTANCE.pending_task = task;
		}
    }
}
