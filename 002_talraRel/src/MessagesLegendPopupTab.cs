/*
 * Builds a static legend popup that explains the Messages page and lists each message icon beside
 * a short description. The constructor stacks an instruction label and an ICON/DESCRIPTION header
 * row. It then turns each entry of an image-file-to-description dictionary into a row. Each row is
 * a nested StatusInfoCell whose bindings read the entry's Key as the image source and its Value as
 * the label text, so the dictionary is the one place to add or change a legend row.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using static talraRel.UI;

namespace talraRel
{
	public class MessagesLegendPopupTab : SimplePopupTab
	{
		public MessagesLegendPopupTab(CustomPage page) : base (page, null, true)
		{
			// Padding of 12 on every side sets the instruction text apart from the header row
			// added below it.
			var messagesLegendInstruction = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Fill, Spacing = 0, Padding = 12 };

			var messagesInstrLabel = new CustomLabel(NamedSize.Medium) { Text = "The Messages page shows a complete list of communications between you and Fieldcrest reps.\n" +
				"\nWhile on the page, you can scroll to the top and pull down to refresh the list and grab more (older) messages. You can send a response message by tapping the \"New Message\" button on the bottom of the page and selecting an appropriate message category from the list that shows. This category will be pre-selected for any subsequent messages sent while you stay on the page. You can change it again by tapping the category in the \"Add New Message\" view.\n\nBelow is a list of descriptions for the various icons used on the Messages page.", Style = Styles.PaymentEarningsLabel, HorizontalTextAlignment = TextAlignment.Start, FontSize = 15 };
			messagesLegendInstruction.Children.Add(messagesInstrLabel);

			// The ICON width of 110 matches a row's 50-wide icon plus its 60 spacing, so
			// DESCRIPTION sits roughly above the row text; rows are padded by 10 against the
			// header's 7, so the two are a few units apart.
			var headerStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.LightBlueGrey, Padding = new Thickness(7, 10), Spacing = 5 };
			headerStack.Children.Add(new CustomLabel(Styles.HistoryInvertTitle) { Text = "ICON", WidthRequest = 110, HorizontalOptions = LayoutOptions.Start });
			headerStack.Children.Add(new CustomLabel(Styles.HistoryInvertTitle) { Text = "DESCRIPTION", HorizontalOptions = LayoutOptions.Start, WidthRequest = 250 });

			// Instruction and header share a white background so they read as one block above the
			// grey list area.
			var messagesLegendHeaderLayout = new StackLayout { Spacing = 0, Padding = 0, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.White };
			messagesLegendHeaderLayout.Children.Add(messagesLegendInstruction);
			messagesLegendHeaderLayout.Children.Add(headerStack);

			// Each name is used both as the dictionary key and, through the cell binding, as the
			// icon source, so it must name an image the app can load.
			var emailKey = "messageHistoryEmailIcon.png";
			var smsKey = "messageHistorySMSIcon.png";
			var pushKey = "messageHistoryPushIcon.png";
			var ticketKey = "messageHistoryTicketIcon.png";
			var chatKey = "messageHistoryChatIcon.png";
			var newRedIconKey = "messageHistoryEmailIconNew.png";

			// Keys must be unique, because the collection initializer throws on a duplicate key
			// while the popup is being built.
			var keyInfo = new Dictionary<string, string>
			{
				{ emailKey, "Email mesages" },
				{ smsKey, "SMS (text) messages" },
				{ pushKey, "Push notifications (app notifications)" },
				{ ticketKey, "Zendesk (support) tickets" },
				{ chatKey, "In-app chat messages" },
				{ newRedIconKey, "Colored message icons indicate that the message is new/unread" }
			};

			var messagesLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = UI.BackgroundGrey };
			messagesLayout.Children.Add(messagesLegendHeaderLayout);

			// One row per entry; the KeyValuePair itself becomes the binding context, and nothing
			// else is set on the cell.
			foreach (var kvp in keyInfo)
			{
				var statusInfoCell = new StatusInfoCell();
				statusInfoCell.BindingContext = kvp;
				messagesLayout.Children.Add(statusInfoCell);
			}

			Children.Add(messagesLayout);

			UpdateLayout();
		}

		/// <summary>
		/// The row view gets all of its content through bindings, so it shows nothing until an
		/// object with Key and Value properties, such as a KeyValuePair&lt;string,string&gt;, is
		/// assigned as its binding context.
		/// </summary>
		class StatusInfoCell : ContentView
		{
			public StatusInfoCell()
			{
				var icon = new Image { WidthRequest = 50, HeightRequest = 50, Aspect = Aspect.Fill };

				// The bound Key string is converted to an image source, so it is treated as an
				// image file name.
				icon.SetBinding(Image.SourceProperty, "Key");


				var value = new CustomLabel(Styles.PaymentDetailValueLabel) { HorizontalOptions = LayoutOptions.Start, WidthRequest = 250 };
				value.LineBreakMode = LineBreakMode.WordWrap;
				value.FontSize = 14;
				// Word wrap within the 250 width lets longer descriptions, such as the new/unread
				// note, run over several lines instead of being cut off.
				value.SetBinding(CustomLabel.TextProperty, "Value");

				Content = new StackLayout
				{
					Padding = 0,
					BackgroundColor = UI.White,
					Children =
					{
						new StackLayout
						{
						  // There is no bottom padding, because the BoxView border below closes
						  // each row and separates it from the next one.
						  Padding = new Thickness (10, 10 , 10, 0),
						  Spacing = 0,
						  Children =
						  {
							new StackLayout
							{
								Orientation = StackOrientation.Horizontal,
								Spacing = 60,
								Padding = 0,
							  	Children =
						  		{
							  		icon,
									new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = value }
						  		}
							},
						  }
						},
						new BoxView { Style = Styles.BorderH }
					}
				};
			}
		}
	}
}
