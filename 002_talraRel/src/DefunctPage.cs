/*
 * Shows a full-screen page telling the user that the installed app version is no longer supported.
 * On construction it records an AppDefunct tracking event with the version and the best known
 * email. It then builds a centered column of icon, version and message labels on a green
 * background. A tap anywhere on the background opens the app store listing through Utilities.
 */
using talraRel.Helpers;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
    public class DefunctPage : CustomPage
    {
        public static readonly TimeSpan CHECK_SPAN = TimeSpan.FromDays(2);

        public DefunctPage()
        {
            Title = "Incompatible App Version";

            // The email falls back to the stored login setting when no user is loaded or the user
            // has no email, so the event can still carry an address before sign-in.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("email_on_record", App.User?.email ?? Settings.EmailLogin);
            properties.Add("version", App.Version);
            TrackingHelper.TrackEvent("AppDefunct", App.Version, App.User?.email ?? Settings.EmailLogin, extras: properties);

            CustomLabel appVersionLabel = new CustomLabel(UI.Styles.LabelInvertTitle)
            {
                FontSize = 16,
                Text = $"v{App.Version}",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                AnchorX = 0.5,
                AnchorY = 0.5,
            };

            string appName = "Merchandiser";
            appName = "Retail";

            CustomLabel lockedLabel = new CustomLabel(UI.Styles.LabelInvertTitle)
            {
                FontSize = 20,
                Text = $"This version of {appName} is no longer supported.",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                AnchorX = 0.5,
                AnchorY = 0.5,
            };
            CustomLabel instructionsLabel = new CustomLabel(UI.Styles.LabelInvertSubtitle)
            {
                FontSize = 18,
                Text = "Tap anywhere to upgrade",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                AnchorX = 0.5,
                AnchorY = 0.5,
            };

            Image brandingImage = new Image { WidthRequest = 90, HeightRequest = 90, Source = ImageSource.FromFile("merch_icon.png") };

            #region Content

            // Because Spacing is zero, the empty ContentViews act as the only gaps: 35 units under
            // the version label and 15 above the instructions.
            StackLayout content = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(30, 10),
                Spacing = 0,
                Children =
                {
                    brandingImage,
                    appVersionLabel,
                    new ContentView() { HeightRequest = 35 },
                    lockedLabel,
                    new ContentView() { HeightRequest = 15 },
                    instructionsLabel
                },
            };
            // A proportional position of 0.5 with auto size centers the column at its natural
            // size; on a 400-wide screen, a 300-wide column gets x = (400 - 300) * 0.5 = 50.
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

            // The recognizer is attached to the full-screen AbsoluteLayout rather than to the
            // labels, so a tap on any part of the page opens the store.
            layout.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() =>
            {
                #region Event - Tap anywhere to upgrade

                Utilities.OpenAppStoreUrl(false);
                #endregion
            })});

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
