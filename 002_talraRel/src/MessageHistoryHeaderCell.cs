/*
 * Shows the group key of a grouped message-history list as centred grey text on an off-white band,
 * nested in two stacks.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class MessageHistoryHeaderCell : ViewCell
	{
		public MessageHistoryHeaderCell()
		{
			var historyLabel = new CustomLabel(NamedSize.Medium, default(Color))
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = UI.MessageTextGrey,
			};
			historyLabel.SetBinding(Label.TextProperty, new Binding("Key"));
			var historyLabelContent = new ContentView()
			{
				Padding = 10,
				Content = historyLabel,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};

			var headerRow = new StackLayout()
			{
				BackgroundColor = UI.OffWhite,
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Children =
				{
					historyLabelContent
				}
			};

			var headerContainer = new StackLayout()
			{
				BackgroundColor = UI.OffWhite,
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				Children =
				{
					headerRow
				}
			};

			View = headerContainer;
		}

		public delegate void ContextDelegate(object context);
		public event ContextDelegate OnTapGesture;

		/// <summary>
		/// The owner calls this to release references. Nulling the event drops every subscriber at
		/// once, and the null checks let it run even when View has been cleared.
		/// </summary>
		public void Dispose()
		{
			this.OnTapGesture = null;

			if (View != null)
			{
				if (View.GestureRecognizers != null)
				{
                    View.GestureRecognizers.Clear();
				}
			}
		}
	}
}
