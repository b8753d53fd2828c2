/*
 * Wraps one content view in a white padded card framed by four BoxView borders: a top border, a
 * middle row of left border, content and right border, then a bottom border. The middle row is a
 * three-column Grid on iOS and a horizontal StackLayout elsewhere.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CardView<T> : StackLayout where T : View, new()
	{
		BoxView topBorder, bottomBorder, leftBorder, rightBorder;
		public T View {get;set;}

		public double BorderThickness
		{
			set
			{
				// Zero hides all four borders and leaves their sizes as they were; any nonzero
				// value shows them again.
				bool isVisible = value != 0;
				leftBorder.IsVisible = isVisible;
				rightBorder.IsVisible = isVisible;
				topBorder.IsVisible = isVisible;
				bottomBorder.IsVisible = isVisible;

				if (!isVisible) {
					return;
				}

				leftBorder.WidthRequest =
				rightBorder.WidthRequest =
				topBorder.HeightRequest = value;
				// The bottom border is one unit thicker than the others: a thickness of 1 gives
				// sides 1, top 1 and bottom 2, matching the initial bottom height of 2.
				bottomBorder.HeightRequest = value + 1;
			}
		}

		public Color BorderColor
		{
			set
			{
				leftBorder.Color =
				rightBorder.Color =
				topBorder.Color =
				bottomBorder.Color = value;
			}
		}

		/// <summary>
		/// Called from the base constructor when no view is passed, so an override runs before the
		/// subclass constructor body.
		/// </summary>
		protected virtual T GetView()
		{
			return new T();
		}

		public CardView(T view = null)
		{
			this.Spacing = 0;
			this.Padding = 10;
			this.BackgroundColor = UI.White;
			this.VerticalOptions = LayoutOptions.FillAndExpand;
        	this.HorizontalOptions = LayoutOptions.FillAndExpand;
			this.Orientation = StackOrientation.Vertical;

			View = view ?? GetView();
			leftBorder = new BoxView () { Style = UI.Styles.BorderLightV };
			rightBorder = new BoxView () { Style = UI.Styles.BorderLightV };
			topBorder = new BoxView () { Style = UI.Styles.BorderLightH };
			bottomBorder = new BoxView () { Style = UI.Styles.BorderLightH, HeightRequest = 2};

			Children.Add(topBorder);
			if (App.IsIos) {
				// The outer columns are sized absolutely at 1 unit, not by the borders'
				// WidthRequest; the row height follows the content.
				Children.Add(new Grid {
					VerticalOptions = LayoutOptions.StartAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = 0,
					RowSpacing = 0,
					ColumnSpacing = 0,
					RowDefinitions = {
						new RowDefinition { Height = new GridLength (1, GridUnitType.Auto) },
					},
					ColumnDefinitions = {
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Absolute) },
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Absolute) },
					},
					Children = {
						{leftBorder},
						{View, 1, 0},
						{rightBorder, 2, 0}
					}
				});
			} else {
				Children.Add(new StackLayout{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Spacing = 0,
					Padding = 0,
					Orientation = StackOrientation.Horizontal,
					Children = {
						leftBorder, View, rightBorder
					}
				});
			}
			Children.Add(bottomBorder);
		}
	}
}
