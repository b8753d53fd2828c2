/*
 * Shows the user's pending special offers as a grouped list with up to two sections: direct
 * assignment offers and request clusters. Each time the page appears, the Appearing handler
 * disables the list and awaits GetOfferCategories. That method fetches both kinds from App.Api one
 * after the other, caches them on App.Surveys and wraps each non-empty result in a Grouping. The
 * handler then binds the groups through SetContext and re-enables the list. A null result is the
 * error signal, and in that case the handler shows a toast and binds an empty list instead.
 * Tapping a row opens the detail page that matches the offer's kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using talraRel.Helpers;
using static talraRel.Model;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// The whole layout is built in the constructor, while all data loading happens in the
    /// Appearing handler, so offers are fetched again every time the page is shown.
    /// </summary>
    public class AssignmentOfferSummaryPage : CustomPage
    {
        protected CustomLabel emptyLabel;
        /// <summary>
        /// The list carries the header card, the empty message and both groups; GroupHeaderTemplate
        /// renders the title of each Grouping.
        /// </summary>
        CustomListView listView = new CustomListView(typeof(AssignmentOfferSummaryCell), true, false);
        CustomDivider divider;
        CustomButton closeButton;
        StackLayout emptyLayout;

        CustomLabel headerTitleLabel, headerMessageLabel;

        /// <summary>
        /// This event is static, so subscribers hear about a refresh from any instance. It is
        /// raised only when the fetch did not signal an error, whether or not any offers were
        /// found.
        /// </summary>
        public static event App.EmptyHandler OnSpecialOffersUpdated;

        #region Constructors
        public AssignmentOfferSummaryPage() : base()
        {
            Title = "Special Offers";

            #region Header
            CardView<StackLayout> headerCard = new CardView<StackLayout>();

            if (App.IsAndroid)
                headerCard.View.HorizontalOptions = LayoutOptions.FillAndExpand;

            headerCard.Padding = new Thickness(10);

            headerTitleLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Pending Special Offers"
            };

            ContentView titleContentView = new ContentView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10, 5, 10, 0),
                Content = headerTitleLabel
            };

            headerCard.View.Children.Add(titleContentView);

            headerMessageLabel = new CustomLabel(NamedSize.Medium)
            {
                Text = "These special offers are available to you now!"
            };

            headerCard.View.Children.Add(new ContentView()
            {
                Padding = new Thickness(10),
                Content = headerMessageLabel
            });
            #endregion

            #region Empty Label
            emptyLabel = new CustomLabel(UI.Styles.LabelMedium)
            {
                Text = "It doesn't appear that any special offers are currently available to you.",
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Starts hidden, and Appearing shows it only when a successful fetch yields no groups.
            // It sits inside the list header, so the message scrolls with the header card rather
            // than replacing the list.
            emptyLayout = new StackLayout()
            {
                Padding = new Thickness(10, 15),
                IsVisible = false,
                Children =
                {
                    new StackLayout()
                    {
                         Padding = new Thickness(0),
                         Spacing = 2,
                         Children =
                         {
                             emptyLabel
                         }
                    }
                }
            };
            #endregion

            // The header card and the empty message are stacked into one view because the list has
            // a single Header slot.
            StackLayout headerLayout = new StackLayout()
            {
                Padding = new Thickness(0),
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    headerCard,
                    emptyLayout
                }
            };

            listView.Header = headerLayout;

            listView.ItemTemplate = new DataTemplate(() =>
            {
                return new AssignmentOfferSummaryCell();
            });

            listView.GroupHeaderTemplate = new DataTemplate(() =>
            {
                return new GroupHeaderCell(false);
            });

            #region Event Listeners
            listView.ItemTapped += async (s, e) =>
            {
                // Clearing the selection removes the row highlight, so the list does not keep
                // marking the last opened offer.
                listView.SelectedItem = null;
                var offer = e?.Item as AssignmentOfferSummaryModel;
                // Rows without an _id are ignored, since both detail pages are constructed from
                // it.
                if (!string.IsNullOrEmpty(offer?._id))
                {
                    try
                    {
                        // is_request_cluster picks the page: request-cluster rows open
                        // RequestClusterPage and all others open AssignmentOfferPage. Any
                        // exception from the push is caught and dropped, so a failed navigation
                        // leaves the user on this list.
                        if (offer.is_request_cluster)
                            await Navigation?.PushAsync(new RequestClusterPage(offer._id), App.ShouldAnimate);
                        else
                            await Navigation?.PushAsync(new AssignmentOfferPage(offer._id), App.ShouldAnimate);
                    }
                    catch (Exception)
                    {
                    }
                }
            };
            #endregion

            closeButton = new CustomButton()
            {
                Text = "CLOSE",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsEnabled = false,
                IsBanner = true,
                Command = new Command(async () =>
                {
                    try
                    {
                        if (Parent != null)
                            await Navigation.PopAsync(App.ShouldAnimate);
                    }
                    catch (Exception e)
                    {
                        TrackingHelper.TrackHandledException(e);
                    }
                    return;
                })
            };

            // Only on Android are the list and its wrapper set to fill and expand vertically;
            // other platforms keep the default sizing.
            if (!App.IsAndroid)
            {
                Content = new StackLayout()
                {
                    Padding = new Thickness(0),
                    Spacing = 0,
                    Children =
                    {
                        new ContentView()
                        {
                            Padding = new Thickness(0),
                            Content = listView
                        }
                    }
                };
            }
            else
            {
                listView.VerticalOptions = LayoutOptions.FillAndExpand;

                Content = new StackLayout()
                {
                    Padding = new Thickness(0),
                    Spacing = 0,
                    Children =
                    {
                        new ContentView()
                        {
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0),
                            Content = listView
                        }
                    }
                };
            }

            #region Lifecycle Events
            Appearing += async (s, e) =>
            {
                // The list stays disabled from here until the groups are bound, so no row can be
                // tapped while ItemsSource is about to change.
                UI.Busy(this);

                // Disable List Interactivity
                listView.IsEnabled = false;

                #region Load Data
                var categories = await GetOfferCategories();

                // A non-null list counts as a successful load even when it is empty. That is why
                // the empty message's visibility is only updated, and subscribers only notified,
                // in this branch.
                if (categories != null)
                {
                    emptyLayout.IsVisible = !categories.HasItems();

                    OnSpecialOffersUpdated?.Invoke();
                }
                else
                {
                    DependencyService.Get<IToastNotificator>()?.Notify(ToastNotificationType.Error, "Error", "There was an issue retrieving your special offers. Please check your connection and try again.", TimeSpan.FromSeconds(8));
                    // Substituting an empty list lets the title and binding below run unchanged
                    // after a failure.
                    categories = new List<Grouping<string, AssignmentOfferSummaryModel>>();
                }
                #endregion

                // The title counts rows across all groups. For example, two assignment offers and
                // three request clusters give "Special Offers (5)", and an empty list gives
                // "Special Offers (0)".
                Title = $"Special Offers ({categories.Sum(x => x.Count)})";
                SetContext(categories);

                //Enable List Interactivity
                listView.IsEnabled = true;

                UI.NotBusy(this);
            };
            #endregion

        }
        #endregion

        #region Helpers
        /// <summary>
        /// ItemsSource is replaced rather than updated in place, so each load rebinds the whole
        /// list.
        /// </summary>
        void SetContext(List<Grouping<string, AssignmentOfferSummaryModel>> categories)
        {
            if (listView != null)
                listView.ItemsSource = categories;
        }

        /// <summary>
        /// Returns null only when neither call produced any rows and at least one call returned
        /// null. If one call returns null but the other has rows, those rows come back with no
        /// error signal. When both calls return lists and both are empty, an empty list comes back,
        /// so the page shows its empty message.
        /// </summary>
        async Task<List<Grouping<string, AssignmentOfferSummaryModel>>> GetOfferCategories()
        {
            // The two requests are awaited one after the other, not in parallel.
            var assignment_offers = await App.Api.GetActiveOffers();
            var request_clusters = await App.Api.GetActiveRequestClusters();

            List<Grouping<string, AssignmentOfferSummaryModel>> retval = null;

            if(assignment_offers != null)
            {
                // Each non-null result is cached on App.Surveys, even an empty one, so the shared
                // copy always matches the latest returned list.
                if (App.Surveys != null)
                    App.Surveys.active_offers = assignment_offers;

                if(assignment_offers.HasItems())
                {
                    if (retval == null)
                        retval = new List<Grouping<string, AssignmentOfferSummaryModel>>();

                    // Assignment offers are added first, so they appear above request offers
                    // whenever both exist.
                    retval.Add(new Grouping<string, AssignmentOfferSummaryModel>("ASSIGNMENT OFFERS", assignment_offers, "These special offers have been sent just to you and are awaiting your response!"));
                }
            }

            if(request_clusters != null)
            {
                if (App.Surveys != null)
                    App.Surveys.request_clusters = request_clusters;

                if(request_clusters.HasItems())
                {
                    if (retval == null)
                        retval = new List<Grouping<string, AssignmentOfferSummaryModel>>();

                    retval.Add(new Grouping<string, AssignmentOfferSummaryModel>("REQUEST OFFERS", request_clusters, "These are special assignment groupings that you can request in bulk!"));
                }
            }

            if (retval == null && assignment_offers != null && request_clusters != null)
                retval = new List<Grouping<string, AssignmentOfferSummaryModel>>();

            return retval;
        }
        #endregion
    }
}
