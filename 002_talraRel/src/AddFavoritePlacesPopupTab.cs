/*
 * Shows a popup list of places the user can tap to add them to or remove them from their
 * favorites. The constructor fills a CustomListView with FavoritePlaceCell rows and syncs the
 * whole list to local favorites. Each tap runs ItemSelected, which calls the add or remove API
 * depending on the place's current flag. On success it flips the place's IsUserFavorite, which the
 * cell's heart image is bound to, and updates local storage. A toast reports the result either
 * way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class AddFavoritePlacesPopupTab : SimplePopupTab
    {
        CustomListView listView;
        List<PlaceModel> places;

        /// <summary>
        /// Initializes a new instance of the <see cref="iSurvey.AddFavoritePlacesPopupTab"/> class.
        /// </summary>
        /// <param name="page">Page.</param>
        /// <param name="places">Places.</param>
        public AddFavoritePlacesPopupTab(CustomPage page, List<PlaceModel> places) : base(page, null, true)
        {
            // When HasItems reports no items, the constructor returns early: the tab gets no
            // children, and listView and places stay unassigned.
            if (!places.HasItems())
                return;

            this.places = places;
            Padding = 20;

            listView = new CustomListView
            {
                SeparatorVisibility = SeparatorVisibility.Default,
                SeparatorColor = UI.BorderGrey,
                RowHeight = 50,
            };
          
            // Sizes the list to show every row without scrolling, for example 4 places at 50 each
            // gives a height request of 200.
            listView.HeightRequest = listView.RowHeight * places.Count;
            listView.ItemTemplate = new DataTemplate(() => new FavoritePlaceCell());
            listView.ItemSelected += async (sender, e) =>
            {
                var location = e.SelectedItem as PlaceModel;
                // Clearing SelectedItem at the end of ItemSelected raises this event again with a
                // null item, and this check skips it.
                if (location != null)
                {
                    await ItemSelected(location);
                }
            };

            listView.ItemsSource = places;

            var label = new CustomLabel
            {
                Text = "Tap the stores that you want to add in your favorites.",
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalOptions = LayoutOptions.Center,
            };

            Children.Add(label);
            Children.Add(listView);

            UpdateLayout();

            // The whole list is passed to local favorites here, while ItemSelected later passes
            // only the one changed place.
            FavoritePlaceModel.UpdateLocalFavorites(this.places);
        }

        /// <summary>
        /// Toggles one place between favorite and not favorite on the server, then mirrors the
        /// change locally only if the call succeeded.
        /// </summary>
        async Task ItemSelected(PlaceModel place)
        {
            if (place != null)
            {
                UI.Busy(page);
                // Disabling the list while the request runs stops a second tap from starting
                // another add or remove for the same or another row.
                listView.IsEnabled = false;

                var success = false;
                // The action is chosen from the current flag, so tapping a favorite removes it and
                // tapping any other place adds it.
                if (!place.is_user_favorite)
                {
                    success = await App.Api.AddFavoritePlace(new FavoritePlaceModel
                    {
                        place_id = place._id,
                        user_id = App.User?._id,
                        reason = FavoritePlaceReason.user_selected,
                    });

                    if (success)
                        place.IsUserFavorite = true;
                }
                else
                {
                    success = await App.Api.RemoveFavoritePlace(place._id);

                    if (success)
                        place.IsUserFavorite = false;
                }

                DependencyService.Get<IToastNotificator>()?.Notify(success ? ToastNotificationType.Success : ToastNotificationType.Error, "Favorites", success ? "Your changes are saved." : "Could not save your changes.", TimeSpan.FromSeconds(8));

                if (success)
                {
                    await FavoritePlaceModel.UpdateLocalFavorites(new List<PlaceModel>{ place });
                    await FavoritePlaceModel.UpdateFavoritePlace(place._id, place.is_user_favorite);
                }

                UI.NotBusy(page);
                listView.IsEnabled = true;
            }

            // Clearing the selection lets the same row be tapped again to toggle it back.
            listView.SelectedItem = null;
        }
    }
}
