/*
 * Lays out one bonus entry in a single grid row, with its type on the left, its formatted amount
 * on the right, and a thin grey line between them. AssignmentOfferSummaryCell uses this cell as
 * the template for each bonus in its list.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class BonusesCell : ViewCell
    {
        public BonusesCell()
        {
            // Only the middle column is star-sized, so it takes the spare width and stretches the
            // 1-unit-high box into a connecting rule while both labels keep their natural size.
            Grid grid = new Grid
            {
                ColumnDefinitions =
                {
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        }
            };

            var type = new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelCondensedMedium };
            type.SetBinding(CustomLabel.TextProperty, "type");

            BoxView box = new BoxView { Color = UI.LightGrey, HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest=1, VerticalOptions = LayoutOptions.Center };

            var amount = new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelCondensedMedium, HorizontalOptions = LayoutOptions.EndAndExpand };
            amount.SetBinding(CustomLabel.TextProperty, "amount_formatted");
            
            grid.Children.Add(type, 0, 0);
            grid.Children.Add(box, 1, 0);
            grid.Children.Add(amount, 2, 0);

            View = grid;
        }       
    }
}
