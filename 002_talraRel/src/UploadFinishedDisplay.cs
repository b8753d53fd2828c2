/*
 * Shows a hidden banner, a check icon beside "Project Uploaded!" text, once showCompletedDisplay
 * is called. On Android the row is set as content up front and appears instantly. On iOS it is
 * attached only when shown and, by default, grows from zero height to the view's height.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class UploadFinishedDisplay : ContentView
    {
        public UploadFinishedDisplay()
        {
            completeIcon = new Image
            {
                Source = ImageSource.FromFile("ic_check_circle_green_36dp.png"),
                HeightRequest = 50,
                WidthRequest = 50
            };

            completeText = new CustomLabel(UI.Styles.LabelProjectTitle)
            {
                FontSize = 22,
                Text = "Project Uploaded!",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                AnchorX = 0.5,
                AnchorY = 0.5
            };

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;

            completeDisplay = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    completeIcon,
                    new ContentView { WidthRequest= 5 },
                    completeText
                }
            };

            if (App.IsAndroid)
            {
                Content = completeDisplay;
            }

            // The view starts hidden, and only showCompletedDisplay makes it visible.
            IsVisible = false;
        }

        private StackLayout completeDisplay;

        private Image completeIcon;
        private Label completeText;

        public void showCompletedDisplay(bool animate = true)
        {
            IsVisible = true;

            if (App.IsIos)
            {
                completeDisplay.IsVisible = true;
                Content = completeDisplay;
            }

            // On Android, or when animate is false, the method stops here with the row at full
            // size.
            if (!animate || App.IsAndroid) return;

            var heightAnim = new Animation((progress) =>
            {
                // The eased progress runs from 0 to 1, so with Height 80 a progress of 0.5 gives a
                // row height of 40.
                completeDisplay.HeightRequest = progress * Height;
            }, 0d, 1d, Easing.CubicIn);

            completeDisplay.HeightRequest = 0;
            // The animation ticks about every 16 ms for 250 ms under the name "in".
            this.Animate("in", heightAnim, 16, 250);
        }
    }
}
