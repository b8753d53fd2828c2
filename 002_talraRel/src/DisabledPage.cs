/*
 * Shows a blocking page for a device tied to a deactivated account and directs the user to contact
 * support. It logs an AppDisabled tracking event with the app version and the best known email. It
 * then centers an icon above the message on a green background. Unlike the unsupported-version
 * page, it has no tap action.
 */
using talraRel.Helpers;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
    public class DisabledPage : CustomPage
    {
        public static readonly TimeSpan CHECK_SPAN = TimeSpan.FromDays(2);

        public DisabledPage()
        {
            Title = "Contact Support";

            // The email falls back to the saved login when App.User or its email is null.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("email_on_record", App.User?.email ?? Settings.EmailLogin);
            properties.Add("version", App.Version);
            TrackingHelper.TrackEvent("AppDisabled", App.Version, App.User?.email ?? Settings.EmailLogin, extras: properties);

            CustomLabel appVersionLabel = new CustomLabel(UI.Styles.LabelInvertTitle)
            {
                FontSize = 16,
                Text = "This device is already registered to a deactivated account. Please contact support@helpdesk.example for more information.",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                AnchorX = 0.5,
                AnchorY = 0.5,
            };
            Image brandingImage = new Image { WidthRequest = 90, HeightRequest = 90, Source = ImageSource.FromFile("merch_icon.png") };

            #region Content

            // With Spacing 10 around the 25-high spacer, the icon and the message end up 10 + 25 +
            // 10 = 45 units apart.
            StackLayout content = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(30, 10),
                Spacing = 10,
                Children =
                {
                    brandingImage,
                    new ContentView() { HeightRequest = 25 },
                    appVersionLabel,
                },
            };
            // The column is centered at its natural size, while the surrounding AbsoluteLayout
            // fills the screen.
            AbsoluteLayout.SetLayoutFlags(content, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(content, new Rectangle(.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout layout = new AbsoluteLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.Green,
                Children = { content }
            };
            #endregion

            Content = layout;
        }

        #region Lifecycle Methods
        protected override bool OnBackButtonPressed() //Catch hardware back button
        {
            #region Event - Hardware Back Button
            return false;
            #endregion
        }
        #endregion
    }
}
