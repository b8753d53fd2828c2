/*
 * Builds the display for one assignment offer as a card: a header with the offer message and a
 * highlighted reward badge, a column of detail lines, a bonus list, and a "View Route" footer.
 * Every text and visibility value comes from the cell's binding context through string property
 * paths, so the bound item must expose each of those names. The optional page is kept only so that
 * tapping the bonus list can open a popup on it.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class AssignmentOfferSummaryCell : ViewCell
	{
		/// <summary>
		/// Stores the page passed in, which may be null; the bonus tap handler below captures the
		/// same value.
		/// </summary>
		private CustomPage page;
		public AssignmentOfferSummaryCell(CustomPage page = null)
		{
			this.page = page;

			var instructions = new CustomLabel(UI.Styles.LabelBoldLarge)
			{
				TextColor = UI.Highlight
			};
			// Binding paths are plain strings resolved against each item at runtime, so renaming a
			// property on the item type silently leaves the matching label empty instead of
			// failing to compile.
			instructions.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("message_string"));

			var grocery = new CustomLabel(UI.Styles.LabelBoldMedium)
			{
				TextColor = UI.White
			};
			grocery.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("reward_string"));

			var hourly = new Image()
			{
				HeightRequest = 16,
				WidthRequest = 16,
				Source = "hourly_icon.png",
				VerticalOptions = LayoutOptions.Center
			};
			// The hourly icon sits right after the reward text and is shown only while is_hourly
			// is true.
			hourly.SetBinding(Image.IsVisibleProperty, new Binding("is_hourly"));

			var groceryStack = new StackLayout
			{
				Spacing = 0,
				Padding = new Thickness(8, 4),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.End,
				Orientation = StackOrientation.Vertical,
				MinimumWidthRequest = 130,
				BackgroundColor = UI.Highlight,
				Children = { new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Children = { grocery, hourly } } }
			};
			// The whole badge, icon included, is shown or hidden by passing reward_string through
			// VisibilityConverter, so the hourly flag alone cannot make it appear.
			groceryStack.SetBinding(StackLayout.IsVisibleProperty, new Binding("reward_string", converter: new VisibilityConverter()));

			// Column 0 is star-sized and takes the width left over for the message, while column 1
			// is auto-sized to the badge, which keeps the badge at the right edge.
			var headerGrid = new Grid
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Padding = new Thickness(0, 5, 0, 0),
				ColumnSpacing = 0,
				RowSpacing = 0,
				RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = new GridLength (1, GridUnitType.Auto) }
				},
				ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength (1, GridUnitType.Auto) }
				},
				Children =
				{
					new StackLayout { Spacing = 0, Padding = new Thickness(10,0), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { instructions } },
				}
			};
			// Placed at column 1, row 0; the message stack in the initializer was added without
			// coordinates and so fills column 0, row 0.
			headerGrid.Children.Add(groceryStack, 1, 0);

			var assignmentCount = new CustomLabel(UI.Styles.LabelBoldCondensedMedium);
			assignmentCount.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("available_count_string"));

			var deadline = new CustomLabel(UI.Styles.LabelCondensedMedium)
			{
				LineBreakMode = LineBreakMode.TailTruncation
			};
			deadline.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("end_time_string"));
			// Unlike the neighbouring rows, the deadline gets its visibility from a separate
			// show_end_time_string value rather than from converting its own text.
			deadline.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("show_end_time_string"));

			var enabledAt = new CustomLabel(UI.Styles.LabelCondensedMedium)
			{
				LineBreakMode = LineBreakMode.TailTruncation
			};
			enabledAt.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("enabled_at_string"));
			// Each of these optional rows derives its visibility from the same string it displays,
			// so text and visibility change together when that property changes.
			enabledAt.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("enabled_at_string", converter: new VisibilityConverter()));

			var distance = new CustomLabel(UI.Styles.LabelCondensedMedium)
			{
				LineBreakMode = LineBreakMode.TailTruncation
			};
			distance.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("distance_string"));
			distance.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("distance_string", converter: new VisibilityConverter()));

			var estimatedRoute = new CustomLabel(UI.Styles.LabelCondensedMedium)
			{
				LineBreakMode = LineBreakMode.TailTruncation
			};
			estimatedRoute.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("estimated_route_string"));
			estimatedRoute.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Binding("estimated_route_string", converter: new VisibilityConverter()));

			var estimatedTime = new CustomLabel(NamedSize.Medium) { Style = UI.Styles.LabelCondensedMedium };
			estimatedTime.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding("estimated_hours_formatted"));

			// Each item in bonuses is rendered with a BonusesCell whose binding context is that
			// item, and the whole list is visible only while has_bonus is true.
			var bonuses = new BindableStackLayout(true)
			{
				Title = "Bonuses (Tap for details)",
				ItemDataTemplate = new DataTemplate(typeof(BonusesCell)),
				Padding = new Thickness(0, 10, 0, 0)
			};
			bonuses.SetBinding(BindableStackLayout.ItemsSourceProperty, new Binding("bonuses"));
			bonuses.SetBinding(StackLayout.IsVisibleProperty, new Binding("has_bonus"));

			var bonusesTap = new TapGestureRecognizer();
			// Opens a BonusesPopup on the owning page and waits on popup.Task. When the cell was
			// built without a page, tapping does nothing.
			bonusesTap.Tapped += async (sender, e) =>
			{
				if (page != null)
				{
					var popup = new BonusesPopup(page);
					page.ShowPopup(popup);
					await popup.Task;
				}
			};
			bonuses.GestureRecognizers.Add(bonusesTap);

			//View route stuff
			var routeCustom = new CustomLabel(NamedSize.Medium)
			{
				Style = UI.Styles.LabelCondensedLarge,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "View Route",
				TextColor = UI.Highlight
			};

			var arrowIcon = new Image()
			{
				Source = ImageSource.FromFile("disclosure.png"),
				HeightRequest = 12,
				WidthRequest = 12,
				Aspect = Aspect.AspectFit
			};

			// Footer row: the inner horizontal stack keeps the label and arrow together and
			// centred inside a vertical stack that fills the card's width.
			var viewRouteStack = new StackLayout()
			{
				Spacing = 0,
				Padding = new Thickness(20, 15),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
					new StackLayout {
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing = 4,
						Children= { routeCustom,
									arrowIcon }
					}
				}
			};

			// Card contents from top to bottom: the header grid, the padded detail lines, a
			// horizontal border, then the View Route footer.
			var inner = new CardView<StackLayout>
			{
				View =
				{
					Orientation = StackOrientation.Vertical,
					VerticalOptions = LayoutOptions.StartAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = 0,
					Spacing = 0,
					Children =
					{
						headerGrid,
						new StackLayout{
							Orientation= StackOrientation.Vertical,
							VerticalOptions = LayoutOptions.StartAndExpand,
							Padding = new Thickness(10, 2, 10, 4),
							Spacing = 0,
							Children =
							{
								assignmentCount,
								enabledAt,
								deadline,
								distance,
								estimatedRoute,
								estimatedTime,
								bonuses
							}
						},
						new BoxView {Style = UI.Styles.BorderLightH},
						new StackLayout{
							Orientation= StackOrientation.Horizontal,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							Padding = 0,
							Spacing = 0,
							Children =
							{
								viewRouteStack
							}
						}
					}
				}
			};

			View = inner;
		}
	}
}
