/*
 * Defines the list row used by the favorite places popup: a place name on the left and a favorite
 * icon on the right. Both are bound to the row's item, so the icon changes when the item's
 * IsUserFavorite property changes.
 */
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class FavoritePlaceCell : ViewCell
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="iSurvey.FavoritePlaceCell"/> class.
        /// </summary>
        public FavoritePlaceCell()
        {
            var nameLabel = new CustomLabel(UI.Styles.LabelSurveyTitle)
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.MiddleTruncation,
            };
            // Binds to location_name on the row's item; MiddleTruncation keeps both ends of a long
            // name visible.
            nameLabel.SetBinding(Label.TextProperty, new Binding("location_name"));

            var favoriteImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 30,
            };
            // The converter maps true to favoriteOn.png and false to favoriteOff.png.
            favoriteImage.SetBinding(Image.SourceProperty, "IsUserFavorite", BindingMode.Default, new TemplateConverter<bool, string>(x => x ? "favoriteOn.png" : "favoriteOff.png"));

            // The horizontal layout lets the name fill and expand while the icon stays at the end.
            var label = new StackLayout
            {
                Padding = 10,
                Orientation = StackOrientation.Horizontal,
                Children = { nameLabel, favoriteImage },
                VerticalOptions = LayoutOptions.Center,
            };

            View = label;
        }
    }
}
