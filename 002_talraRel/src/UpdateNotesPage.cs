/*
 * Shows a page after an app update: the logo, the version number, a welcome line and an HTML list
 * of update notes. It offers a Close toolbar item and a CONTINUE button that both close the modal
 * in the same way. When the page first appears and App.User is set, it refreshes the user's app
 * info and sends the notification token through App.Api. The HTML is built from constant strings
 * and passed to _Question_readonly together with true.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class UpdateNotesPage : CustomPage
    {
        /// <summary>
        /// Appearing fires every time the page becomes visible. This flag limits the update calls
        /// to once per page instance.
        /// </summary>
        private bool hasUpdated;

        public UpdateNotesPage()
        {
            Title = "App Updated";

            Appearing += async (object sender, System.EventArgs e) =>
            {
                if (!hasUpdated && App.User != null)
                {

                    // The flag is set before the await, so an Appearing event raised while the
                    // request is still pending does not send a second one.
                    hasUpdated = true;

                    App.User.UpdateAppInfo();
                    // If DeviceInfo is null, a null push notification type is passed to the API
                    // call.
                    await App.Api.UpdateNotificationToken(App.User, App.DeviceInfo?.GetPushNotificationType());
                }
            };

            ToolbarItems.Add(new ToolbarItem { Text = "Close", Command = new Command(async () =>
            {
                try
                {
                    // The modal is popped only while the page still has a Parent. Any exception
                    // from the pop is recorded as a WARNING and not rethrown, so a failed close
                    // leaves the page open.
                    if (Parent != null)
                    {
                        await Navigation.PopModalAsync(App.ShouldAnimate);
                    }
                }
                catch (Exception ex)
                {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                }
            }) });

            var appImage = new ContentView
            {
                Padding = new Thickness(0, 10),
                Content = new Image
                {
                    Source = "logo.png",
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                }
            };

            // The version is shown with a "v" prefix in front of App.Version.
            var versionLabel = new CustomLabel(NamedSize.Small)
            {
                Text = "v" + App.Version,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            var welcomeLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                Text = "Your app has been updated to the latest version!",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var shippingText = "";
            var webView = new _Question_readonly("<h2>Update Notes:</h2>" +
                "<ul>" +
                "<li><b>Section Based Help:</b> For many projects, there will now be a help icon at the top right of the section that will open up a section-specific example you can review.</li>" +
                "<li><b>'Request Again' on Offers:</b> You will now be able to request offers again after they have expired.</li>" +
                "<li><b>Favorite Stores:</b> Some users will now be able to favorite stores in the app and filter the projects list based on those selections.</li>" +
                "<li><b>Zip Code Project Filtering:</b> You can now search for projects by zip code using the filtering menu.</li>" +
                shippingText +
                "</ul>", true);

            var continueButton = new CustomButton
            {
                VerticalOptions = LayoutOptions.End,
                Text = "CONTINUE",
                IsBanner = true,
                Command = new Command(async (obj) =>
                {
                    try
                    {
                        if (Parent != null)
                        {
                            await Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                })
            };

            // The scroll view holds the content. The transparent zero-height BoxView with
            // EndAndExpand takes the leftover space, which keeps the CONTINUE button at the bottom
            // of the page.
            var stack = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new ScrollView
                    {
                        Content = new StackLayout
                        {
                            Padding = new Thickness(0,10,0,0),
                            Children =
                            {
                                appImage,
                                versionLabel,
                                welcomeLabel,
                                webView,
                            }
                        }
                    },
                    new BoxView
                    {
                        Color=Color.Transparent,
                        HeightRequest=0,
                        VerticalOptions=LayoutOptions.EndAndExpand
                    },
                    continueButton
                }
            };

            Content = stack;
        }
    }
}
