/*
 * Builds a reference tab that explains each bonus type. It has a heading note, a thin separator
 * and a two-column grid that pairs every AssignmentBonusModel.AssignmentBonusType value with a
 * fixed description. The grid gets a header row and then one row per enum value, filled in the
 * enum's order. All of it is built in the constructor, so the tab's content is fixed once
 * constructed.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;

namespace talraRel
{
    public class BonusesPopupTab : SimplePopupTab
    {
        public BonusesPopupTab(CustomPage page) : base(page)
        {
            this.Padding = 20;
            var grid = new Grid();
            // Star widths 0.3 and 0.7 split the width in proportion, so the Type column takes 30%
            // and the Description column 70% of whatever width the grid receives.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) });
            var bonuses = Enum.GetValues(typeof(AssignmentBonusModel.AssignmentBonusType)).Cast<AssignmentBonusModel.AssignmentBonusType>();
            grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedLarge, Text = "Type" }, 0, 0);
            grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedLarge, Text = "Description" }, 1, 0);

            // Row 0 holds the headers, so enum rows start at 1. The counter rises once per enum
            // value, so the third value returned by Enum.GetValues lands in row 3.
            int count = 1;
            foreach (var bonus in bonuses)
            {
                var type_label = new CustomLabel { Style = UI.Styles.LabelCondensedMedium, Text = bonus.ToString() };
                grid.Children.Add(type_label, 0, count);
                switch (bonus)
                {
                    case AssignmentBonusModel.AssignmentBonusType.BONUS:
                        grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedMedium, Text = "An extra amount that is offered in addition to the regular payout." }, 1, count);
                        break;
                    case AssignmentBonusModel.AssignmentBonusType.MILEAGE:
                        grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedMedium, Text = "Reimbursement for gas for the mentioned no. of miles." }, 1, count);
                        break;
                    case AssignmentBonusModel.AssignmentBonusType.BUYBACK:
                        grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedMedium, Text = "Reimbursement for buying the mentioned products in store." }, 1, count);
                        break;
                    case AssignmentBonusModel.AssignmentBonusType.OTHER:
                        grid.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedMedium, Text = "Miscellaneous reimbursements besides what is mentioned above." }, 1, count);
                        break;
                    // A value with no description here has its type label taken back out, which
                    // leaves its row with no content while the counter still advances past it.
                    default:
                        grid.Children.Remove(type_label);
                        break;
                }
                count++;
            }
            // Children are added in display order: the notice on top, then the one-pixel grey
            // rule, then the grid.
            this.Children.Add(new CustomLabel { Style = UI.Styles.LabelCondensedLarge, Text = "Please note that these amounts are reimbursed to you ONLY when offered, and are in addition to the offered payout." });
            this.Children.Add(new BoxView { Color = UI.LightGrey, HeightRequest = 1, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand });
            this.Children.Add(grid);
            this.UpdateLayout();
        }
    }
}
