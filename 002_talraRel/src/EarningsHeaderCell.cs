/*
 * Builds a group header row with a title and a subtitle on a grey band above a horizontal border.
 * The row is held at the fixed IOS_HEIGHT of 55.
 */
using Xamarin.Forms;

namespace talraRel {
	public class EarningsHeaderCell : ViewCell {
		private const int IOS_HEIGHT = 55;
		public EarningsHeaderCell() {
			Height = IOS_HEIGHT;
			var title = new CustomLabel(UI.Styles.PaymentHeaderTitleLabel);
			// The "Key." prefix reads from the binding context's Key object, so that key must have
			// title and subtitle properties.
			title.SetBinding(Label.TextProperty, new Binding("Key.title"));
			var subtitle = new CustomLabel(UI.Styles.PaymentHeaderSubtitleLabel);
			subtitle.SetBinding(Label.TextProperty, new Binding("Key.subtitle"));

			var cellView = new StackLayout {
				Spacing = 0,
				Padding = 0,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					title,
					subtitle
				}
			};

			var contentWrapper = new ContentView { 
				Padding = new Thickness(10,6,0,0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = cellView
			};

			var viewWrapper = new StackLayout {
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = UI.BorderGrey,
				Spacing = 0,
				Padding = 0,
				Children = {
					contentWrapper,
					new BoxView {
						Style = UI.Styles.BorderH
					}
				}
			};
			View = viewWrapper;
		}

		protected override void OnBindingContextChanged() {
			base.OnBindingContextChanged();
			// Height is set again each time the binding context changes, so the row stays at
			// IOS_HEIGHT after rebinding.
			Height = IOS_HEIGHT;
		}
	}
}
