/*
 * Builds a section header cell with the bound pretty_name title, an optional pretty_description,
 * and a row with status on the left and count on the right, above a bottom border.
 */
using Xamarin.Forms;
namespace talraRel
{
	public class SectionCell : ViewCell
	{
		/// <summary>
		/// status and count get no binding here, so their text comes only from code that holds the
		/// cell and sets it through these public fields.
		/// </summary>
		public CustomLabel status;
		public CustomLabel count;
		public SectionCell () : base ()
		{
			status = new CustomLabel (UI.Styles.LabelSectionSub) {
				HorizontalOptions = LayoutOptions.StartAndExpand
			};

			count = new CustomLabel (UI.Styles.LabelSectionSub) {
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			CustomLabel label = new CustomLabel (UI.Styles.LabelSectionTitle);
			label.SetBinding (Label.TextProperty, "pretty_name");

			CustomLabel descLabel = new CustomLabel (UI.Styles.LabelSectionDescription);
			descLabel.SetBinding (Label.TextProperty, "pretty_description");
			// The description's visibility is bound to the same pretty_description value through
			// VisibilityConverter, not to a separate flag.
			descLabel.SetBinding (IsVisibleProperty, "pretty_description", converter: new VisibilityConverter ());

			var sectionDesc = new StackLayout {
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness (10, 10, 10, 4),
				Spacing = 0,
				Children = {
					label,
					descLabel,
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						Children = {
							status, count
						}
					}
				}
			};

			View = new StackLayout {
				BackgroundColor = UI.White,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = new Thickness (0),
				Children = {
					sectionDesc,
					new BoxView {
						Style = UI.Styles.BorderH
					}
				}
			};
		}
	}
}
