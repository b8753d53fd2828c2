/*
 * Builds a list row with a title and a description above a horizontal border, padded by 10 on the
 * left, top and right.
 */
using Xamarin.Forms;

namespace talraRel {
	public class ExampleResultCell : ViewCell {
		public ExampleResultCell() {
			var labelA = new CustomLabel(UI.Styles.LabelProjectTitle);
			labelA.SetBinding(Label.TextProperty, new Binding("title"));
			var labelB = new CustomLabel(UI.Styles.LabelProjectSubTitleA);
			labelB.SetBinding(Label.TextProperty, new Binding("description"));
			// Visibility is bound to description through VisibilityConverter, so whether this
			// label shows follows that value rather than being fixed.
			labelB.SetBinding(VisualElement.IsVisibleProperty, new Binding("description", converter: new VisibilityConverter()));

			var cellView = new StackLayout {
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = 0,
				Children = {
					new StackLayout {
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.StartAndExpand,
						Padding = new Thickness(10,10,10,0),
						Spacing = 0,
						Children = {
							labelA,
							labelB
						}
					},
					new BoxView {
						Style = UI.Styles.BorderH
					}
				}
			};

			View = cellView;
		}
	}
}
