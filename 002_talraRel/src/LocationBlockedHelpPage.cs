/*
 * Shows a help page when the user is too far from an assignment's store, with a map of the store
 * and the device position, an estimated distance, and a "Start Anyway" button. Each time the page
 * appears, and when the GPS button is pressed, UpdateMap refreshes a stale Android position and
 * frames both points. ShowDrivingDistance then measures the distance from App.Position and closes
 * the modal when it is 2000 meters or less. StartAnyway gives this page to a popup as the override
 * callback, and Completed then removes the page from the stack. RequestHelp sends an override
 * request and reports the outcome in a toast.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PCLStorage;
using Plugin.Toasts;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace talraRel
{
    /// <summary>
    /// This page is passed to LocationOverrideStartPopup as the ILocationOverrideCallback, and
    /// Completed is the member that takes it off the navigation stack.
    /// </summary>
    public class LocationBlockedHelpPage : CustomPage, ILocationOverrideCallback
    {
        #region variables

        /// <summary>
        /// This is the store that the map pin and the distance check use. It comes from surveyPlace
        /// when one is given, and is otherwise built from the assignment.
        /// </summary>
        private PlaceModel place;

        /// <summary>
        /// This may be null. It is stored only so that StartAnyway can forward it to the popup.
        /// </summary>
        private ISurveyPlace surveyPlace;

        private AssignmentModel assignment;

        /// <summary>
        /// The constructor's proportional layout bounds place the map in the bottom half of the
        /// page.
        /// </summary>
        private Map map = new Map
        {
            IsShowingUser = true,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        private CustomLabel travelDistanceCalculatedLabel;

        private CustomLabel travelDistanceAccentLabel;

        private StackLayout travelDistanceLayout;

        /// <summary>
        /// A cached position this old or older is refreshed on Android. For example, a position
        /// stamped six minutes ago is refreshed, while one stamped four minutes ago is reused.
        /// </summary>
        private readonly TimeSpan STALE_TIME_SPAN = TimeSpan.FromMinutes(5);

        private CustomButton requestButton;

        private CustomButton startButton;

        private ActivityIndicator requestIndicator;

        private IToastNotificator notificator;

        /// <summary>
        /// This timeout, in milliseconds, is passed to GetPositionAsync when UpdateMap asks for a
        /// fresh fix.
        /// </summary>
        private readonly int RESOLVE_POSITION_TIMEOUT_MS = 5000;
        #endregion

        public LocationBlockedHelpPage(AssignmentModel assignment, ISurveyPlace surveyPlace = null)
        {
            notificator = DependencyService.Get<IToastNotificator>();
            this.surveyPlace = surveyPlace;
            // A survey place takes precedence over the assignment as the source of the store
            // location.
            if (surveyPlace != null)
            {
                place = surveyPlace.place;
            }
            else
            {
                place = assignment.ToPlaceModel();
            }
            this.assignment = assignment;

            Title = "Help";
            Padding = 0;

            var layout = new StackLayout { Spacing = 10 };
            layout.Children.Add(new CustomLabel(NamedSize.Medium) { TextColor = UI.LightBlack, Text = $"It does not appear that you are close to this store. You are unable to start this assignment at this time.", Style = UI.Styles.LabelCondensedMedium, HorizontalTextAlignment = TextAlignment.Start });

            travelDistanceCalculatedLabel = new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelCondensedExtraLarge, VerticalTextAlignment = TextAlignment.Center, TextColor = UI.Black, FontSize = 20 };

            travelDistanceAccentLabel = new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelCondensedMedium, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, TextColor = UI.LightBlack, Text = "Estimated Distance: " };

            // This stays hidden until ShowDrivingDistance has computed a positive distance.
            travelDistanceLayout = new StackLayout()
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children =
                {
                    travelDistanceAccentLabel,
                    travelDistanceCalculatedLabel
                }
            };

            layout.Children.Add(travelDistanceLayout);

            layout.Children.Add(new CustomButton
            {
                Text = "Update My Location (Phone GPS)",
                Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault,
                IsBanner = true,
                Command = new Command(() =>
                {
                    // The map is redrawn and the distance is checked again, so the modal can close
                    // on its own once the user is near the store.
                    UpdateMap();
                    ShowDrivingDistance();
                })
            });

            requestButton = new CustomButton { Text = "Contact Support", Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault, IsBanner = true, Command = new Command(async () => await RequestHelp()) };
            startButton = new CustomButton { Text = "Start Anyway", IsBanner = true, Style = App.IsAndroid ? UI.Styles.ButtonDefaultSmall : UI.Styles.ButtonDefault, Command = new Command(async () => await StartAnyway()) };
            layout.Children.Add(startButton);

            // The indicator is already running, so RequestHelp only needs to toggle its
            // visibility.
            requestIndicator = new ActivityIndicator { Color = UI.Highlight, IsVisible = false, IsRunning = true, HorizontalOptions = LayoutOptions.Center };
            layout.Children.Add(requestIndicator);

            var mapContent = new AbsoluteLayout { Padding = 20, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Proportional bounds (x, y, width, height) give the text block the top half of the
            // page.
            AbsoluteLayout.SetLayoutFlags(layout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(layout, new Rectangle(0.0, 0.0, 1.0, 0.5));
            mapContent.Children.Add(layout);
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);
            // A y of 1.0 with a height of 0.5 anchors the map to the bottom half.
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(0.0, 1.0, 1, 0.5));
            mapContent.Children.Add(map);

            Content = mapContent;

            // Appearing fires on every display, so returning to the page checks the position and
            // distance again.
            this.Appearing += (sender, e) =>
            {
                UpdateMap();
                ShowDrivingDistance();
                // The user_id value is null when no user is signed in.
                TrackingHelper.TrackEvent("Opened Location Check Help Page", new Dictionary<string, string> { { "survey_id", place.survey_id }, { "place_id", place._id }, { "user_id", App.User?._id } });
            };
        }

        /// <summary>
        /// Updates the map to starting point and pin the store location
        /// </summary>
        private void UpdateMap()
        {
            // The callback receives the map availability. When maps are unavailable, no pins are
            // drawn and the region does not change.
            App.DeviceInfo.CheckMapAvailability(async (available) =>
            {
                if (available)
                {
                    // A fresh fix is requested only on Android, only with a geolocator, and only
                    // when App.Position is missing or at least five minutes old. The result of the
                    // await is discarded, and the code below reads App.Position instead.
                    if (App.IsAndroid && App.Geo != null && (App.Position == null || DateTime.UtcNow - App.Position.Timestamp >= STALE_TIME_SPAN))
                    {
                        UI.Busy(this);
                        await App.Geo.GetPositionAsync(RESOLVE_POSITION_TIMEOUT_MS);
                        UI.NotBusy(this);
                    }

                    // Clearing first means repeated calls leave only a single store pin on the
                    // map.
                    map.Pins.Clear();
                    Pin p = new Pin
                    {
                        Type = PinType.Generic,
                        Position = place.ToMapsPosition(),
                        Address = place.address + ", " + place.location,
                        Label = place.location_name
                    };
                    map.Pins.Add(p);

                    // The list pairs the store with a place built from the device position, so the
                    // computed region covers both points.
                    List<PlaceModel> mapPlaces = new List<PlaceModel>();
                    mapPlaces.Add(place);
                    mapPlaces.Add(new PlaceModel()
                    {
                        latitude = App.Position.Latitude,
                        longitude = App.Position.Longitude
                    });

                    // 1.5 is passed as the second argument to SpanForPlaces along with the two
                    // places.
                    map.MoveToRegion(PlaceModel.SpanForPlaces(mapPlaces, 1.5));
                }
            });
        }
        /// <summary>
        /// Shows driving distance between users current position and the store location
        /// </summary>
        private void ShowDrivingDistance()
        {
            // The value is treated as meters, both by the 2000 threshold and by the conversion to
            // miles below.
            double distanceMeters = PlaceModel.FlatEarth(App.Position, place);

            // At 2000 meters or less, a success toast is shown and the modal is popped. The
            // distance label below is still updated afterwards.
            if (distanceMeters <= 2000)
            {
                notificator?.Notify(ToastNotificationType.Success, "Location Updated", "Looks like you are within the radius of store. You can start the assignment.", TimeSpan.FromSeconds(8));
                try
                {
                    // Parent is null when the page is not attached to a navigation hierarchy, so
                    // there is nothing to pop.
                    if (Parent != null)
                    {
                        Navigation.PopModalAsync(App.ShouldAnimate);
                    }
                }
                catch (Exception e)
                {
                    TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
                }
            }

            double miles = Utilities.MetersToMiles(distanceMeters);
            // A distance of zero leaves the label and its layout unchanged.
            if (miles > 0)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (travelDistanceCalculatedLabel != null && travelDistanceLayout != null)
                    {
                        // For example, 1609 meters is about 1.0 mile and shows "1.0 mi", while 100
                        // meters is about 0.06 miles and shows "< 0.1 mi".
                        travelDistanceCalculatedLabel.Text = miles < 0.1 ? "< 0.1 mi" : $"{miles.ToString("N1")} mi";
                        travelDistanceLayout.IsVisible = true;
                    }
                });
            }
        }

        /// <summary>
        /// Requests a location override from support
        /// </summary>
        private async Task RequestHelp()
        {
            try
            {
                // The button is swapped for the spinner while the request is in flight, and the
                // finally block swaps them back even if the call throws.
                if (requestButton != null && requestIndicator != null)
                {
                    requestButton.IsVisible = false;
                    requestIndicator.IsVisible = true;
                }

                var result = await App.Api.LocationOverrideRequest(place.survey_id, place._id);
                // A null result counts as a failure and produces the warning toast.
                if (result?.success == true)
                {
                    notificator?.Notify(ToastNotificationType.Success, "Success", result.message, TimeSpan.FromSeconds(8));
                }
                else
                {
                    notificator?.Notify(ToastNotificationType.Warning, "Help", $"Couldn't request help, try reaching out to support@brightfield.example.", TimeSpan.FromSeconds(8));
                }

                // The emailed_request value is null when the API returned no result.
                TrackingHelper.TrackEvent("Requested Location Check Override", new Dictionary<string, string> { { "survey_id", place.survey_id }, { "place_id", place._id }, { "user_id", App.User?._id }, { "emailed_request", result?.success.ToString() } });
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
            }
            finally
            {
                if (requestButton != null && requestIndicator != null)
                {
                    requestButton.IsVisible = true;
                    requestIndicator.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Initiates a request for the respondent to start this assignment even though they are too far
        /// </summary>
        private async Task StartAnyway()
        {
            try
            {
                // This page is passed both as the first argument and as the override callback.
                var popup = new LocationOverrideStartPopup(this, assignment, surveyPlace, this);
                ShowPopup(popup);
                // Awaiting the popup's task keeps this command pending until the popup finishes.
                // Any exception it raises is logged with ERROR severity.
                await popup.Task;
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.ERROR);
            }
        }

        /// <summary>
        /// Removes page from the stack after it has been used for an override
        /// </summary>
        public void Completed()
        {
            try
            {
                // RemovePage takes this page out of the stack directly instead of popping it.
                Navigation.RemovePage(this);
            }
            catch (Exception e)
            {
                TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.WARNING);
            }
        }
    }

}
