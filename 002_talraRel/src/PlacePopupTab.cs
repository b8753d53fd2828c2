/*
 * Builds the Place tab of a popup for one place: an optional favorite toggle, then either the
 * place's info sections or distance labels, then an estimated travel time that is filled in later.
 * The constructor creates the layouts and starts CalculateTravelTime without awaiting it. That
 * method asks App.DeviceInfo for an estimate from the current position to the place, then reveals
 * the travel time and driving distance layouts held in the fields on the main thread. The favorite
 * toggle calls the API, flips the place's is_user_favorite flag on success, updates the stored
 * favorites and redraws through UpdateFavoriteView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NGraphics;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;
using static talraRel.UI;

namespace talraRel
{
    public class PlacePopupTab : PopupTab
	{
        /// <summary>
        /// Created for every non-null place; the layout starts hidden and is shown only once a
        /// positive travel time arrives.
        /// </summary>
        StackLayout travelTimeLayout;
        CustomLabel travelTimeCalculatedLabel;

		/// <summary>
		/// Filled only on the path where the place has no info sections.
		/// </summary>
		StackLayout travelDistanceLayout;
		CustomLabel travelDistanceCalculatedLabel;

		/// <summary>
		/// Set only when favorite stores are enabled, so UpdateFavoriteView may only run on that
		/// path.
		/// </summary>
		Image favoriteImage;
		CustomLabel favoriteLabel;

		public PlacePopupTab(CustomPage page, PopupContext surveyPlace) : base(page, "Place")
		{
			var place = surveyPlace?.place;
			// Without a place the tab stays empty: no favorite row, no labels and no travel time
			// request.
			if (place == null) return;

			if (Helpers.Settings.EnableFavoriteStores)
			{
				var favoriteStack = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 10 };
				favoriteImage = new Image { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, HeightRequest = 15 };
				favoriteLabel = new CustomLabel(NamedSize.Micro);

				UpdateFavoriteView(place);

				favoriteStack.Children.Add(favoriteImage);
				favoriteStack.Children.Add(favoriteLabel);

				var tap = new TapGestureRecognizer();
				// The row is disabled while the request runs so further taps are ignored until it
				// finishes.
				tap.Tapped += async (sender,  e) =>
				{
					UI.Busy(page);
					favoriteStack.IsEnabled = false;

					bool success = false;
					// The current flag picks the call: a place that is already a favorite is
					// removed by its id, and any other place is added as a user-selected favorite.
					if (place.is_user_favorite)
					{
						success = await App.Api.RemoveFavoritePlace(place._id);
					}
					else
					{
						success = await App.Api.AddFavoritePlace(new FavoritePlaceModel
						{
							place_id = place._id,
							user_id = App.User?._id,
							reason = FavoritePlaceReason.user_selected,
							is_favorite = true
						});
					}

					// On failure nothing changes locally and no toast is shown. The flag is
					// flipped only after the API reports success, and the local store and favorite
					// entry are then updated with the new value.
					if (success)
					{
						place.is_user_favorite = !place.is_user_favorite;

						await FavoritePlaceModel.UpdateLocalFavorites(new List<PlaceModel> { place });
						await FavoritePlaceModel.UpdateFavoritePlace(place._id, place.is_user_favorite);

						DependencyService.Get<IToastNotificator>()?.Notify(success ? ToastNotificationType.Success : ToastNotificationType.Error, "Favorites", success ? "Your changes are saved." : "Could not save your changes.",TimeSpan.FromSeconds(8));

						UpdateFavoriteView(place);
					}

					UI.NotBusy(page);
					favoriteStack.IsEnabled = true;
				};
				favoriteStack.GestureRecognizers.Add(tap);

				Children.Add(favoriteStack);
			}

			// HasItems decides the layout. With no sections the tab shows the straight-line
			// distance and a hidden driving distance slot; with sections it shows the section
			// cells instead.
			var sections = place.info_sections;
			if (!sections.HasItems())
			{
				var distance = new CustomLabel
				{
					Style = Styles.LabelCondensedExtraLarge,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					TextColor = UI.PlaceholderGrey,
					FontSize = 20,
					Text = "{distance_miles_string}"
				};
				// The initial text is a placeholder; these bindings replace the text and color
				// from the binding context's place property once that context is set.
				distance.SetBinding(Label.TextProperty, "place.distance_miles_string");
				distance.SetBinding(Label.TextColorProperty, "place.distance_color");


				var distanceLayout = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(10, 15, 10, 6), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
				distanceLayout.Children.Add(new CustomLabel { Style = Styles.LabelCondensedMedium, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, Text = "Distance" });
				distanceLayout.Children.Add(distance);

				travelDistanceCalculatedLabel = new CustomLabel
				{
					Style = Styles.LabelCondensedExtraLarge,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					TextColor = UI.Black,
					FontSize = 20,
				};

				travelDistanceLayout = new StackLayout { IsVisible = false, Orientation = StackOrientation.Vertical, Padding = new Thickness(10, 15, 10, 6), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
				travelDistanceLayout.Children.Add(new CustomLabel { Style = Styles.LabelCondensedMedium, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, Text = "Est. Driving Distance" });
				travelDistanceLayout.Children.Add(travelDistanceCalculatedLabel);

				Children.Add(distanceLayout);
				Children.Add(travelDistanceLayout);
			}

			if (sections.HasItems())
			{
				var sectionsLayout = new StackLayout { Padding = new Thickness(0, 0, 0, 5), Spacing = 0 };
				foreach (var section in sections)
				{
					sectionsLayout.Children.Add(new CondensedInfoSectionCell(section));
				}

				Children.Add(sectionsLayout);
			}

			// This placeholder is never seen, because CalculateTravelTime sets the text before it
			// makes the layout visible.
			travelTimeCalculatedLabel = new CustomLabel
			{
				Style = Styles.LabelCondensedExtraLarge,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = UI.Black,
				FontSize = 20,
				Text = "{distance_miles_string}"
			};

			travelTimeLayout = new StackLayout { IsVisible = false, Orientation = StackOrientation.Vertical, Padding = new Thickness(10, 15, 10, 6), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
			travelTimeLayout.Children.Add(new CustomLabel { Style = Styles.LabelCondensedMedium, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = UI.LightBlack, Text = "Estimated Travel Time" });
			travelTimeLayout.Children.Add(travelTimeCalculatedLabel);

			Children.Add(travelTimeLayout);
			Children.Add(new ContentView { Padding = new Thickness(20, 5, 20, 0), Content = new BoxView { Style = Styles.BorderLightH } });

			// Not awaited, so the constructor finishes and the tab appears while the estimate is
			// still pending.
			CalculateTravelTime(place);
		}

		void UpdateFavoriteView(PlaceModel place)
		{
			if (place.is_user_favorite)
			{
				favoriteImage.Source = "favoriteOn.png";
				favoriteLabel.Text = "(Tap to remove from favorites)";
			}
			else
			{
				favoriteImage.Source = "favoriteOff.png";
				favoriteLabel.Text = "(Tap to add in favorites)";
			}
		}

		async void CalculateTravelTime(PlaceModel place)
		{
			// A latitude or longitude of exactly 0 is treated as an unknown position, so no
			// request is made.
			if (App.Position != null && App.Position.Latitude != 0 && App.Position.Longitude != 0 && place != null && App.DeviceInfo != null)
			{
				// The route runs from the current position to the place.
				var estimate = await App.DeviceInfo.CalculateTravelTime(new List<Position> { App.Position, place.ToXLabsPosition() });
				if (estimate.expected_time > 0)
				{
					// expected_time is in seconds: for example 754 s is 12.57 minutes, which is
					// shown as "~13 minutes".
					var ts = TimeSpan.FromSeconds(estimate.expected_time);
					Device.BeginInvokeOnMainThread(() =>
					{
						if (travelTimeCalculatedLabel != null && travelTimeLayout != null)
						{
							travelTimeCalculatedLabel.Text = $"~{ts.TotalMinutes:N0} minutes";
							travelTimeLayout.IsVisible = true;
						}
					});
				}

				if (estimate.distance > 0)
				{
					// estimate.distance is in meters and is converted to miles; for example 0.08
					// mi is shown as "< 0.1 mi" and 12.34 mi as "12.3 mi".
					var miles = Utilities.MetersToMiles(estimate.distance);
					Device.BeginInvokeOnMainThread(() =>
					{
						// These fields are null when the tab shows info sections, so the driving
						// distance stays hidden there.
						if (travelDistanceCalculatedLabel != null && travelDistanceLayout != null)
						{
							travelDistanceCalculatedLabel.Text = miles < .1 ? "< 0.1 mi" : $"{miles:N1} mi";
							travelDistanceLayout.IsVisible = true;
						}
					});
				}
			}
		}
	}
}
