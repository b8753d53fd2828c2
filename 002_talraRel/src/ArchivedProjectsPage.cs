/*
 * Shows the user's archived surveys in a list and lets them un-archive one by tapping it. Each
 * time the page appears, Update fetches the archived list from App.Api, wraps each entry in a
 * SurveySummaryContext for the list cells, and shows or hides the footer's empty-state label. A
 * tap asks for confirmation and calls the un-archive API with the item's survey_id. On success it
 * shows a toast and runs Update again to refresh the list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

using Survey.Helper;

using Plugin.Toasts;

namespace talraRel
{
	public class ArchivedProjectsPage : CustomPage
	{
		CustomListView listView;
		/// <summary>
		/// Resolved once when the page is built and shared by the tap handler and Update for their
		/// success and error toasts.
		/// </summary>
		IToastNotificator notificator = DependencyService.Get<IToastNotificator> ();

		/// <summary>
		/// Sits in the list footer and starts visible until the first load. Update hides it when
		/// items come back, shows it for an empty list, and leaves it as it was when the load
		/// fails.
		/// </summary>
		CustomLabel noArchived = new CustomLabel (NamedSize.Medium)
		{
			Text = "It appears that you don't have any archived projects that are still available."
		};

		public ArchivedProjectsPage ()
		{
			Title = "Archived Projects";

			listView = new CustomListView (typeof (SurveySummaryCell), false, false);

            var body = new StackLayout
            {
                Padding = new Thickness(0, 10),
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
                            new StackLayout
                            {
                                Spacing = 0,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new CustomLabel(NamedSize.Medium)
                                    {
                                        Text =
                                            "All of your archived projects/messages/surveys that are still active will show in the list below. You can tap each one to un-archive.\n\nPlease note that un-archiving a project will not always make it appear again in your projects list if there aren't any stores available for the project near you."
                                    }
                                }
                            }
                        }
                    },
                    new CustomDivider ("SELECT A PROJECT BELOW TO UN-ARCHIVE")
                }
            };
            listView.Header = body;

            listView.ItemSelected += async (object sender, SelectedItemChangedEventArgs e) =>
            {
                // Clearing the selection raises ItemSelected again with a null item. The as-cast
                // then yields null, so the guard below turns that second call into a no-op. It
                // also lets the same row be tapped again.
                listView.SelectedItem = null; //prevent item from staying selected
                var survey = e.SelectedItem as SurveySummaryContext;

                if (survey != null)
                {
                    // check if the user is certain they want to un-archive the selected item
                    if (await DisplayAlert("Un-Archive Item?", "Would you like to un-archive this project/survey/message?",
                        "Yes", "No"))
                    {
                        // un-archive
                        var status = await App.Api.UnArchiveSurvey(survey.survey.survey_id);
                        // status is the API's boolean result. False shows an error toast and
                        // leaves the current list untouched.
                        if (status)
                        {
                            notificator.Notify(ToastNotificationType.Success, "Item Un-Archived",
                                "This item was successfully un-archived. Please refresh your project list on the Projects page to view this item again.",
                                TimeSpan.FromSeconds(8));
                            await Update();
                        }
                        else
                        {
                            notificator.Notify(ToastNotificationType.Error, "Error",
                                "There was an issue attempting to un-archive the archived item. Please check your connection and try again.",
                                TimeSpan.FromSeconds(8));
                        }
                    }
                }
            };

            // Appearing fires on every visit to the page, not just the first, so the archived list
            // is fetched fresh each time.
            Appearing += async (object sender, EventArgs e) =>
			{
				await Update();
			};

			listView.Footer = new ContentView
			{
				Padding = 10,
				Content = noArchived
			};

			Content = listView;
		}

		/// <summary>
		/// Disables the list while the API call is awaited, so no un-archive can start mid-reload.
		/// There are three outcomes: null shows an error toast, an empty list shows the empty
		/// label, and a non-empty list hides it.
		/// </summary>
		async Task Update ()
		{

			UI.Busy (this);

			listView.IsEnabled = false;

			var list = await App.Api.GetArchivedSurveys ();

			if (list == null )
			{
			    notificator.Notify(ToastNotificationType.Error, "Error",
			        "There was an issue attempting to load your archived projects. Please check your connection and try again.",
			        TimeSpan.FromSeconds(8));
			}
			else if (list.Count == 0)
			{
                noArchived.IsVisible = true;
			}
			else
			{
				noArchived.IsVisible = false;
			}

		    // Select is deferred, so the SurveySummaryContext wrappers are created when the list
		    // view enumerates ItemsSource.
		    listView.ItemsSource = list.AsNotNull().Select(x => new SurveySummaryContext { survey = x });

			listView.IsEnabled = true;

			UI.NotBusy (this);
		}
	}
}
