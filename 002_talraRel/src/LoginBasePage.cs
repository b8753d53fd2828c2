/*
 * Builds the shared login controls (a logo, an email entry and a registration-code entry) as
 * public fields for derived pages to lay out, and adds a Help toolbar item that opens a help page
 * in the browser. The page also dismisses itself when it appears while a user is already logged
 * in.
 */
using System;

using Xamarin.Forms;

using Plugin.Connectivity;
using Newtonsoft.Json;
using Plugin.Toasts;

namespace talraRel
{
    public class LoginBasePage : CustomPage
    {
        public ContentView logo;
        public CustomEntry txtEmail;
        public CustomEntry txtCode;
        protected IToastNotificator notificator;

        public LoginBasePage()
        {
            logo = new ContentView() { Padding = new Thickness(0, 40), Content = new Image { Source = "logo.png", Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.CenterAndExpand } };
            txtEmail = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "ENTER YOUR EMAIL TO BEGIN", StyleId = "LoginBasePage.EmailText", Keyboard = Keyboard.Email, AutoFill = CustomEntry.AutoFillType.Email };
            txtCode = new CustomEntry(UI.Styles.EntryLogin) { Placeholder = "ENTER YOUR REGISTRATION CODE" };
            // Resolved once at construction and kept protected so derived pages can show toasts.
            notificator = DependencyService.Get<IToastNotificator>();

            Title = "Survey Merchandiser";

            // The help icon file differs on iOS and other platforms.
            var helpButton = new ToolbarItem("Help", App.IsIos ? "ic_help_outline_white_25dp.png" : "ic_help_outline_white_36dp.png", () =>
            {
                Device.OpenUri(new Uri("https://support.example/hc/en-us/sections/203140626-Login-Help"));
            }, ToolbarItemOrder.Primary, 0);

            ToolbarItems.Add(helpButton);

            this.Appearing += async (sender, e) =>
            {
                // Runs on every appearance, so returning to this page after a login closes it.
                if (App.User != null && App.User.IsLoggedIn())
                {
                    try
                    {
                        // The page pops only when it is attached to a parent, and a failed pop is
                        // logged as a warning and ignored.
                        if (Parent != null)
                            await Navigation.PopModalAsync(App.ShouldAnimate);
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                }
            };
        }
    }
}
