/*
 * Shows the date the user reached gold status, centered, followed by a fixed paragraph describing
 * the tier's requirements. Both labels are added in the constructor.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    public class GoldStatusPopupTab : SimplePopupTab
    {
        public GoldStatusPopupTab(CustomPage page, DateTime status_gold_date_promote) : base(page)
        {
            this.Padding = 20;

            // The format string gives the full month name, a two-digit day and a four-digit year.
            // No culture is passed, so the month name comes from the current culture.
            var golddate_label = new CustomLabel(UI.Styles.LabelCondensedMedium)
            {
                Text = $"You achieved gold status on {status_gold_date_promote.ToString("MMMM dd, yyyy")}",
                HorizontalOptions = LayoutOptions.Center
            };

            // The top margin of 10 separates the paragraph from the date line.
            var infotext_label = new CustomLabel(UI.Styles.LabelCondensedSmall)
            {
                Text = "The highest tier that a field representative can achieve is the gold status. In order to be a gold status member, you must do over a 100 high quality visits. You must be a reliable merchandiser, where your speed to complete as well as quality of work must be above average. You must be an active user (within 90 days) with a professional looking profile photo in the app. It is important that all gold status members are of good standing with the company.",
                Margin = new Thickness(0, 10, 0, 0)
            };

            this.Children.Add(golddate_label);
            this.Children.Add(infotext_label);
            this.UpdateLayout();
        }
    }
}
