/*
 * Lays out a list cell for an attachment: a store banner, title, description, a printing-required
 * indicator and a bottom border. Each part binds by property name to the cell's item, and the
 * description and printing indicator are shown or hidden through their own bindings.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class AttachmentCell : ViewCell
	{
		public AttachmentCell ()
		{
			var titleLabel = new CustomLabel (UI.Styles.LabelProjectTitle);
			titleLabel.SetBinding (Label.TextProperty, new Binding ("title"));

			var subtitleLabel = new CustomLabel (UI.Styles.LabelProjectSubTitleA);
			subtitleLabel.SetBinding (Label.TextProperty, new Binding ("description"));
			// The label's visibility is derived from the same description value through
			// VisibilityConverter.
			subtitleLabel.SetBinding (Label.IsVisibleProperty, new Binding ("description", BindingMode.Default, new VisibilityConverter ()));

			// The text is fixed. Whether the indicator appears is decided by the printing_required
			// binding on its container.
			var status = new CustomLabel (UI.Styles.LabelPlaceStatus) { TextColor = UI.Highlight, HorizontalOptions = LayoutOptions.StartAndExpand, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, FontSize = 12, Text = "Printing Required" };
			var statusPrintingView = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness (10, 10, 10, 0),
				Spacing = 0,
				Children = {
					new Image
					{
						Source = ImageSource.FromFile ("printing_icon.png"),
						HeightRequest = 14,
						WidthRequest = 14,
						HorizontalOptions = LayoutOptions.Start,
						VerticalOptions = LayoutOptions.Center,
						Aspect = Aspect.AspectFit,
					},
					status
				}
			};
			// Hides the printing icon and its label together, because both sit inside this
			// container.
			statusPrintingView.SetBinding (VisualElement.IsVisibleProperty, new Binding ("printing_required"));

			var storeBannerLabel = new CustomLabel (NamedSize.Small)
			{
				Style = UI.Styles.LabelCondensedSmall,
				TextColor = UI.DarkGrey,
			};
			// Null or empty banners read "All Stores". A null store_banner shows "All Stores",
			// while a banner of "North" is shown unchanged.
			storeBannerLabel.SetBinding (Label.TextProperty, new Binding ("store_banner", BindingMode.Default, new TemplateConverter<string, string> ((x) => { return (string.IsNullOrEmpty (x)) ? "All Stores" : x; })));

			var topLabelRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness (10, 10, 10, 0),
				Spacing = 0,
				Children = {
					storeBannerLabel,
					titleLabel,
					subtitleLabel,
					statusPrintingView,
				}
			};

			var mainLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness (0),
				Children = {
					topLabelRow,
					new BoxView() { Style = UI.Styles.BorderH }
				}
			};

			View = mainLayout;
		}
	}
}
