/*
 * Builds one menu list row: an uppercased title beside a pill-shaped badge, inside a white stack.
 * The title, badge text, visibility and colour all come from bindings on the BindingContext. A
 * recycled cell therefore shows whichever item exposes title, badgeCount and badgeColor.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class MenuCell : ViewCell
	{
		public MenuCell()
		{
			var menuItemTitle = new CustomLabel(UI.Styles.MenuItem)
			{
				VerticalOptions = LayoutOptions.Center,
			};
			menuItemTitle.SetBinding(Label.TextProperty, new Binding("title", converter: new UppercaseConverter()));

			// InputTransparent lets taps on the badge pass through to the row, so the badge never
			// takes the row's selection.
			var badgeButton = new CustomButton
			{
				BorderRadius = 10,
				Padding = new Thickness(5),
				HeightRequest = App.IsAndroid ? 30 : 20,
				WidthRequest = 40,
				BackgroundColor = UI.Red,
				TextColor = UI.White,
				IsEnabled = true,
				FontFamily = UI.FontRegularDemiBold,
				FontAttributes = FontAttributes.Bold,
				FontSize = App.IsAndroid ? 12 : 13,
				VerticalOptions = LayoutOptions.Center,
				InputTransparent = true
			};
			badgeButton.SetBinding(Button.TextProperty, "badgeCount");
			badgeButton.SetBinding(IsVisibleProperty, new Binding("badgeCount", converter: new VisibilityConverter()));
			// This binding is applied after the initializer, so a bound badgeColor replaces the
			// UI.Red default.
			badgeButton.SetBinding(BackgroundColorProperty, "badgeColor");

			View = new StackLayout()
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = UI.White,
				Padding = 0,
				Spacing = 0,
				Children =
				{
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						VerticalOptions = LayoutOptions.Center,
						Padding = new Thickness(50, 12, 10, 12),
						Spacing= 10,
						Children =
						{
							menuItemTitle,
							badgeButton,
						}
					}
				}
			};
		}
	}
}
