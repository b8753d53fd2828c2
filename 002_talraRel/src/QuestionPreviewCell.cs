/*
 * Builds a list cell for a question preview whose content comes from bindings on the row's binding
 * context. The top row lays out, left to right, an icon from iconPath, the wrapped text, and an
 * expand/collapse icon from expandCollapsePath. Below it sit the pretty_description frame and a
 * divider, and each of these is shown or hidden by its own bound value.
 */
using Xamarin.Forms;
namespace talraRel
{
	public class QuestionPreviewCell : ViewCell
	{
		public QuestionPreviewCell () : base ()
		{
			var iiLabel = new CustomLabel (NamedSize.Medium) {
				VerticalOptions = LayoutOptions.CenterAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.WordWrap
			};
			iiLabel.SetBinding (Label.TextProperty, "text");

			// The text stack requests a width far larger than a row, so in the horizontal row it
			// takes whatever space is left beside the two fixed 25-unit icon stacks.
			var iidStack = new StackLayout {
				WidthRequest = 1000,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness (10),
				Children = {
					iiLabel
				}
			};

			var iImage = new Image {
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.Start,
				HeightRequest = 25,
				WidthRequest = 25,
				Aspect = Aspect.AspectFit
			};
			iImage.SetBinding (Image.SourceProperty, "iconPath");

			var iisStack = new StackLayout {
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness (10),
				Children = {
					iImage
				}
			};

			var pdLabel = new CustomLabel (NamedSize.Medium);
			pdLabel.SetBinding (Label.TextProperty, "pretty_description");

			var pdFrame = new ContentView {
				Padding = new Thickness (10),
				Content = pdLabel
			};
			// Visibility is bound on the padded frame rather than on the label, so a hidden
			// description also gives up its 10-unit padding.
			pdFrame.SetBinding (IsVisibleProperty, "should_show_preview_description");

			var ccImage = new Image {
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 25,
				WidthRequest = 25,
				Aspect = Aspect.AspectFit
			};
			ccImage.SetBinding (Image.SourceProperty, "expandCollapsePath");

			var ccsStack = new StackLayout {
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Padding = new Thickness (10),
				Children = {
					ccImage
				}
			};
			// Visibility is bound on the stack, so hiding it removes the icon together with its
			// padding.
			ccsStack.SetBinding (IsVisibleProperty, "showExpandCollapse");

			BoxView bottomDivider = new BoxView {
				Style = UI.Styles.BorderH
			};
			// The divider's visibility comes from is_last_item passed through
			// InverseBoolConverter, not from the raw flag.
			bottomDivider.SetBinding (IsVisibleProperty, "is_last_item", converter: new InverseBoolConverter ());

			// Spacing is 0 on both stacks, so the gaps come only from each child's own padding.
			View = new StackLayout { 
				Padding = new Thickness (0),
				Spacing = 0,
				Children = {
					new StackLayout {
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Orientation = StackOrientation.Horizontal,
						Spacing = 0,
						Children = {
							iisStack, iidStack, ccsStack
						}
					},
					pdFrame,
					bottomDivider
				}
			};
		}
	}
}
