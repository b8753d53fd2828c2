/*
 * Row for one integration: a title, a Linked or Not Linked status, and a LINK or EDIT button.
 * Subclasses supply the page through CreatePage. Tapping the button builds a fresh page each time
 * and pushes it, and when that page disappears the row re-reads isIntegrated so its status
 * reflects any change made there.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// A profile row for one outside integration: its name, whether it is linked, and a button
    /// that opens its IntegrationPage.
    /// </summary>
    public abstract class IntegrationOptionView : ContentView
    {
        private readonly Func<bool> isIntegrated;
        private readonly CustomLabel statusLabel;
        private readonly CustomButton button;

        protected readonly IntegrationPage.IIntegrationCallback callback;

        protected IntegrationOptionView(string title, Func<bool> isIntegrated, IntegrationPage.IIntegrationCallback callback)
        {
            this.isIntegrated = isIntegrated;
            this.callback = callback;

            statusLabel = new CustomLabel(UI.Styles.LabelSmall) { TextColor = UI.PlaceholderGrey };

            button = new CustomButton
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            button.Command = new Command(async () =>
            {
                var page = CreatePage();
                // Subscribed before the push, so the refresh also covers the page being popped
                // later.
                page.Disappearing += (sender, e) => EvaluateIntegration();
                await Navigation.PushAsync(page, App.ShouldAnimate);
            });

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 5),
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 0,
                        Children = { new CustomLabel(UI.Styles.LabelMedium) { Text = title }, statusLabel }
                    },
                    button
                }
            };

            // Must come after statusLabel and button are created, since it writes to both.
            EvaluateIntegration();
        }

        protected abstract IntegrationPage CreatePage();

        public void EvaluateIntegration()
        {
            // A null isIntegrated delegate counts as not linked.
            var integrated = isIntegrated?.Invoke() == true;
            statusLabel.Text = integrated ? "Linked" : "Not Linked";
            button.Text = integrated ? "EDIT" : "LINK";
        }

        /// <summary>
        /// Enable and Disable touch only the button; the status text stays current.
        /// </summary>
        public void Enable()
        {
            button.IsEnabled = true;
        }

        public void Disable()
        {
            button.IsEnabled = false;
        }
    }
}
