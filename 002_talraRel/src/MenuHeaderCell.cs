/*
 * Renders the header of one group in a grouped menu list and reports taps on it. The
 * BindingContext is expected to be a SimpleGrouping of MenuHeaderItem and MenuListItem, so every
 * binding path reaches through Key. A subscriber to OnTapGesture receives that Key when the header
 * is tapped. A divider above the title has its visibility bound to Key.isFirst.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class MenuHeaderCell : ViewCell
	{
		private const int IOS_HEIGHT = 28;

		public delegate void ContextDelegate(MenuPage.MenuHeaderItem context);
		public event ContextDelegate OnTapGesture;

		public MenuHeaderCell()
		{
			var menuItemTitle = new CustomLabel(UI.Styles.MenuItem)
			{
				VerticalOptions = LayoutOptions.Center,
				TextColor = UI.LightBlueGrey,
				FontSize = 11,
			};
			menuItemTitle.SetBinding(Label.TextProperty, new Binding("Key.title", converter: new UppercaseConverter()));

			var badgeButton = new CustomButton
            {
                BorderRadius = 10,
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
            badgeButton.SetBinding(Button.TextProperty, "Key.badgeCount");
			badgeButton.SetBinding(IsVisibleProperty, new Binding("Key.badgeCount", converter: new NullableIntToBoolConverter()));

			var topDivider = new BoxView()
			{
				Style = UI.Styles.BorderH,
				BackgroundColor = UI.LightBlueGrey,
			};
			topDivider.SetBinding(IsVisibleProperty, new Binding("Key.isFirst", converter: new InverseBoolConverter()));

			var main = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = UI.White,
				Padding = 0,
				Spacing = 0,
				Children =
				{
					topDivider,
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						VerticalOptions = LayoutOptions.Center,
						Padding = new Thickness(20, 10, 10, 3),
						Spacing= 10,
						BackgroundColor = UI.White,
						Children =
						{
							menuItemTitle,
							badgeButton,
						}
					}
				}
			};

			// The handler reads BindingContext when the tap happens, so it follows whichever group
			// a recycled cell currently shows. The direct cast throws if the context is another
			// type. A null context or no subscriber makes the tap do nothing.
			main.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((view) =>
				{
					var stack = (Model.SimpleGrouping<MenuPage.MenuHeaderItem, MenuPage.MenuListItem>)BindingContext;
					if (OnTapGesture != null && stack != null)
					{
						OnTapGesture(stack.Key);
					}
				})
			});

			View = main;

			// On iOS the header row is fixed at 28 units high; other platforms keep the default
			// height.
			if(Device.RuntimePlatform == Device.iOS){
				Height = IOS_HEIGHT;
			}
		}
	}
}
