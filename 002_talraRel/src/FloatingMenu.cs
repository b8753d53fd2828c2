/*
 * Overlays a translucent full-screen backdrop with a menu list anchored to the bottom-right
 * corner. Tapping the backdrop hides the overlay, marks the list closed and raises OnCancelled.
 * Tapping an item's cell clears every item's selection, selects that item, hides the overlay and
 * raises OnMenuItemSelected. The menu's vertical offset starts at -84 and can be changed through
 * MenuBottomTranslation.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class FloatingMenu : ContentView
	{
		AbsoluteLayout menuLayout;
		public MenuList Menu;

		public Action<MenuListModel> OnMenuItemSelected;
		public Action OnCancelled;

		StackLayout stack;
		/// <summary>
		/// A negative Y offset lifts the stack above the bottom edge.
		/// </summary>
		const double menuBottomPadding = -84;

		public FloatingMenu()
		{
			menuLayout = new AbsoluteLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			var backGroundLayout = new AbsoluteLayout
			{
				BackgroundColor = backColor,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Opacity = 0.7
			};

			AbsoluteLayout.SetLayoutFlags(backGroundLayout, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(backGroundLayout, new Rectangle(0.0, 0.0, 1.0, 1.0));

			var tapGesture = new TapGestureRecognizer();
			tapGesture.Tapped += (sender, e) =>
			{
				IsVisible = false;
				Menu.IsOpened = false;
				OnCancelled?.Invoke();
			};

			backGroundLayout.GestureRecognizers.Add(tapGesture);
			menuLayout.Children.Add(backGroundLayout);
			// The outer layout gets the same handler, so taps on it also cancel.
			menuLayout.GestureRecognizers.Add(tapGesture);

			stack = new StackLayout
			{
				Spacing = 14,
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = LayoutOptions.End,
				TranslationX = -16,
				TranslationY = menuBottomPadding

			};

			AbsoluteLayout.SetLayoutFlags(stack, AbsoluteLayoutFlags.All);
			// Proportional position 1,1 pins the stack to the bottom-right corner of the overlay.
			AbsoluteLayout.SetLayoutBounds(stack, new Rectangle(1.0, 1.0, 1.0, 1.0));

			Menu = new MenuList
			{
				ItemSpace = 14
			};

			Menu.ItemTemplate = new DataTemplate(() =>
			{
				FloatingMenuCell cell = new FloatingMenuCell();
				cell.OnActionTapped += OnActionTapped;
				return cell;
			});

			AbsoluteLayout.SetLayoutFlags(menuLayout, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(menuLayout, new Rectangle(0.0, 0.0, 1.0, 1.0));

			stack.Children.Add(Menu);
			menuLayout.Children.Add(stack);

			Content = menuLayout;
		}

		public static readonly BindableProperty MenuBottomTranslationProperty =
			BindableProperty.Create(nameof(MenuBottomTranslation), typeof(double), typeof(FloatingMenu), menuBottomPadding, BindingMode.TwoWay,
			null, (bindable, oldValue, newValue) =>
			{
				var menu = bindable as FloatingMenu;
				// Zero is ignored and any other value is made negative, so 30 and -30 both set
				// TranslationY to -30 and lift the menu.
				if ((Double)newValue == 0)
				{
					return;
				}
				else if ((Double)newValue > 0)
				{
					menu.stack.TranslationY = (Double)newValue * (-1);
				}
				else
				{
					menu.stack.TranslationY = (Double)newValue;
				}
			}, null, null, null);

		public double MenuBottomTranslation
		{
			get { return (Double)GetValue(MenuBottomTranslationProperty); }
			set { SetValue(MenuBottomTranslationProperty, value); }
		}

		Color backColor = Color.FromHex("#efefef");

		void OnActionTapped(MenuListModel menuItem)
		{
			// This assumes ItemsSource is an ObservableCollection of MenuListModel; any other type
			// makes the cast throw.
			foreach (var menuListModel in (System.Collections.ObjectModel.ObservableCollection<MenuListModel>)Menu.ItemsSource)
			{
				menuListModel.IsSelected = false;
			}

			menuItem.IsSelected = true;
			Menu.IsOpened = false;
			IsVisible = false;

			OnMenuItemSelected?.Invoke(menuItem);
		}
	}
}
