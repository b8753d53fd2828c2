/*
 * Builds a list row for one daily earnings entry. The row shows the day and the amount side by
 * side, then a payment status line, an estimated payment window line and a horizontal border. Each
 * label takes its text from the row's binding context by property name, so the bound object must
 * expose those names.
 */
using Xamarin.Forms;

namespace talraRel {
	public class EarningsCell : ViewCell {
		public EarningsCell() {
			var title = new CustomLabel(UI.Styles.PaymentDailyLabel) { HorizontalOptions = LayoutOptions.FillAndExpand };
			title.SetBinding(Label.TextProperty, new Binding("day_formatted"));
			var amount = new CustomLabel(UI.Styles.PaymentDailyAmountLabel);
			amount.SetBinding(Label.TextProperty, new Binding("amount_formatted"));
			var windowLabel = new CustomLabel(NamedSize.Medium, default(Color)) { Margin = new Thickness(10, 0), HorizontalTextAlignment = TextAlignment.Center };
			windowLabel.SetBinding(Label.TextProperty, new Binding("estimated_payment_window"));
			// Visibility is bound to the same path through VisibilityConverter, so whether the
			// label shows follows the window value.
			windowLabel.SetBinding(IsVisibleProperty, new Binding("estimated_payment_window", converter: new VisibilityConverter()));
			var status = new CustomLabel(UI.Styles.PaymentDailyLabel) { Margin = new Thickness(10, 0)};
			status.SetBinding(Label.FormattedTextProperty, new Binding("payment_status_formatted"));
			// The text comes from payment_status_formatted but visibility comes from
			// payment_status, so these two properties are read separately.
			status.SetBinding(IsVisibleProperty, new Binding("payment_status", converter: new VisibilityConverter()));

			var cellView = new StackLayout {
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = 0,
				Spacing = 5,
				BackgroundColor = UI.White,
				Children = {
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(10,5,10,0),
						Spacing = 0,
						Children = {
							title,
							amount
						}
					},
					status,
					windowLabel,
					new BoxView {Style = UI.Styles.BorderH}
				}
			};

			View = cellView;
		}
	}
}
