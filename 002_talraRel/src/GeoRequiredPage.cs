/*
 * Builds a page shown when location services are off, with explanatory text, a button that opens
 * the device's location or app settings, and a recheck button. The recheck button closes the page
 * and raises the static OnGeoEnabled event on the main thread once location is on. It does the
 * same when there is no logged-in user or no geolocation service.
 */
using System;
using Xamarin.Forms;


namespace talraRel
{
    public class GeoRequiredPage : CustomPage
    {
        /// <summary>
        /// Because the event is static, handlers stay attached across page instances and are raised
        /// by whichever instance's recheck succeeds.
        /// </summary>
        public static event App.EmptyHandlerAsync OnGeoEnabled;

        public GeoRequiredPage()
        {
            this.Title = "Geolocation is Required";
            var recheckButton = new CustomButton
            {
                Text = "RECHECK",
                VerticalOptions = LayoutOptions.End,
                IsBanner = true
            };
            recheckButton.Command = new Command(async () =>
            {
                // The button is disabled while the check runs, so a repeated tap can't start a
                // second pop. It is re-enabled at the end whether or not the page closed.
                recheckButton.IsEnabled = false;

                // The page closes only when location is enabled or the check can't apply: no user,
                // a user who is not logged in, or no geolocation service.
                if (App.User == null || !App.User.IsLoggedIn() || App.Geo == null || App.Geo.IsGeolocationEnabled)
                {
                    try
                    {
                        // Popping is skipped when the page is no longer attached. A failed pop is
                        // logged as a warning, and the event is still raised afterwards.
                        if (this.Parent != null)
                        {
                            await Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (OnGeoEnabled != null)
                        {
                            OnGeoEnabled();
                        }
                    });
                }

                if (recheckButton != null)
                    recheckButton.IsEnabled = true;
            });



            // Thickness is left, top, right, bottom: 10, 20, 10, 0.
            var padding = new Thickness(10, 20, 10, 0);     // top

            var stackLayout = new StackLayout
            {
                Padding = padding,
                Children =
                {
                    new Image
                    {
                        Source = "logo.png"
                    },
                    new CustomLabel(size: NamedSize.Medium)
                    {
                        TextColor = UI.Highlight,
                          FontSize = 18,
                        Text =
                            "You must have geo-location enabled to use this app.\n\n " +
                            "We require this setting to determine what's available in your local area. \n\n" +
                            "Additionally, we use geo-location to validate your hard work: " +
                             "A critical expectation from our clients is that you're at the correct location while conducting a store visit."
                    }
                }
            };

            // Android gets a label for the location settings and other platforms one for the app
            // settings, but both call the same LOCATION settings launch.
            var settingsButton = new CustomButton
            {
                Text = App.IsAndroid ? "LOCATION SETTINGS" : "APP SETTINGS",
                VerticalOptions = LayoutOptions.End,
                IsBanner = true
            };

            settingsButton.Command = new Command(() =>
            {
                App.DeviceInfo.LaunchApplicationSettings(SettingsPageType.LOCATION);
            });

            // The transparent, expanding BoxView pushes both buttons to the bottom of the scroll
            // content.
            var scroll = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(8),
                    Spacing = 8,
                    Children =
                    {
                        stackLayout,
                        new BoxView
                        {
                            Color = Color.Transparent,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        },
                        settingsButton,
                        recheckButton
                    }
                }
            };
            this.Content = scroll;
            this.Appearing += (sender, e) =>
            {
                Log.DebugWrite("GeoRequiredPage Appearing, user doesn't have location services on.");
            };
        }

        /// <summary>
        /// Returning false leaves the back press unhandled, so the platform's default back
        /// behaviour still applies.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }
    }
}
