/*
 * Builds a history list row that shows title and subtitle_local from the binding context, in a
 * padded vertical stack above a horizontal border.
 */
using Xamarin.Forms;

namespace talraRel {
	public class HistoryCell : ViewCell {
		public HistoryCell() {
			var labelA = new CustomLabel(UI.Styles.LabelHistoryA);
			labelA.SetBinding(Label.TextProperty, new Binding("title"));
			var labelB = new CustomLabel(UI.Styles.LabelHistoryB);
			// No visibility binding is set here, so this label keeps its place in the stack
			// whatever subtitle_local holds.
			labelB.SetBinding(Label.TextProperty, new Binding("subtitle_local"));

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
