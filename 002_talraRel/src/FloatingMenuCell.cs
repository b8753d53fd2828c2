/*
 * Renders each menu item as a rounded, shadowed button whose text binds to the item's name and
 * whose background turns a darker grey while the item is selected. A click passes the button's
 * MenuListModel binding context to OnActionTapped, which FloatingMenu subscribes on each cell it
 * creates.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class FloatingMenuCell : ViewCell
	{
		Color buttonColor = Color.FromHex("#e5e5e5");
		Color buttonSelectedColor = Color.FromHex("#b7b7b7");
		Color buttonBorderColor = Color.Silver;
		Color buttonTextColor = Color.Black;
		Color buttonShadowColor = Color.Black;

		public Action<MenuListModel> OnActionTapped;

		public FloatingMenuCell()
		{
			var actionButton = new Button
			{
				BackgroundColor = buttonColor,
				FontSize = 14,
				TextColor = buttonTextColor,
				HeightRequest = 40,
				CornerRadius = 20,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.End,
				BorderWidth = 0.5,
				BorderColor = buttonBorderColor,
				FontFamily = UI.FontCondensed,
				Padding = new Thickness(15, 0, 15, 0)
			};

			actionButton.SetBinding(Button.TextProperty, new Binding(nameof(MenuListModel.Name)));
			// The converter maps true to the selected grey and false to the normal grey, so the
			// colour follows IsSelected changes.
			actionButton.SetBinding(Button.BackgroundColorProperty, nameof(MenuListModel.IsSelected), BindingMode.Default,
				new TemplateConverter<bool, Color>(x => x ? buttonSelectedColor : buttonColor));

			actionButton.Clicked += (sender, e) =>
			{
				var button = (Button) sender;
                var menuListModel = button.BindingContext as MenuListModel;
                // A binding context that is not a MenuListModel is ignored.
                if (button != null && menuListModel != null)
                {
					OnActionTapped?.Invoke(menuListModel);
				}
			};

			ViewEffects.SetHasShadow(actionButton, true);
			ViewEffects.SetShadowSize(actionButton, 2);
			ViewEffects.SetShadowOpacity(actionButton, 0.2);
			ViewEffects.SetShadowColor(actionButton, buttonShadowColor);

			View = actionButton;
		}
	}
}
