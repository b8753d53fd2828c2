/*
 * Shows a product name in large text, coloured by the item's color property, beside a smaller
 * barcode label, with a horizontal border after them.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CustomTextCell : ViewCell
	{
		public CustomTextCell ()
		{
			var productLabel = new CustomLabel (NamedSize.Small)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = UI.FontSize.Large,
			};
			productLabel.SetBinding (Label.TextProperty, "product");
			productLabel.SetBinding (Label.TextColorProperty, "color");

			var barcodeLabel = new CustomLabel (NamedSize.Small)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = UI.FontSize.Small,
			};
			barcodeLabel.SetBinding (Label.TextProperty, "barcode_label_text");
			// The barcode label's visibility comes from its own text through VisibilityConverter.
			barcodeLabel.SetBinding (VisualElement.IsVisibleProperty, "barcode_label_text", BindingMode.Default, new VisibilityConverter ());

			//--Main Layout--//
			var mainLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness (0),
				Children = {
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						VerticalOptions = LayoutOptions.StartAndExpand,
						Padding = new Thickness (10, 10, 10, 0),
						Spacing = 0,
						Children = {
							productLabel,
							barcodeLabel,
						}
					},
					new BoxView() { Style = UI.Styles.BorderH }
				}
			};

			View = mainLayout;
		}
	}
}
