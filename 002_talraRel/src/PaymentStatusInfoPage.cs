/*
 * Builds a read-only page that lists each payment status name beside its description. The
 * constructor puts an intro label and a two-column heading row into the list view's Header, so
 * both scroll with the rows. It then binds the list to
 * EarningsModel.PayoutModel.STATUS_DESCRIPTIONS. The nested cell binds each item's Key and Value,
 * so the source items must expose those two properties, as key/value pairs do.
 */
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class PaymentStatusInfoPage : CustomPage
	{
		public PaymentStatusInfoPage()
		{
			Title = "Status Info";

			var lblHeader = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill,
				Spacing = 0,
				Padding = 12,
				Children =
				{
					new CustomLabel(NamedSize.Medium, default(Color))
					{
						// The intro text lives inside the list header rather than above the list,
						// so it scrolls away together with the rows.
						Text = "Below is a list of descriptions for the various payment statuses displayed on the history page",
						Style = UI.Styles.PaymentEarningsLabel,
						HorizontalTextAlignment = TextAlignment.Start,
						FontSize = 15
					}
				}
			};

			var listViewHeaderRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.LightBlueGrey,
				Padding = new Thickness(7, 10),
				Spacing = 5,
				Children =
				{
					new CustomLabel(UI.Styles.HistoryInvertTitle)
					{
						// The widths 110 and 250 match the WidthRequest of the two labels in
						// StatusInfoCell, which keeps the headings aligned with the cell columns.
						Text = "STATUS",
						WidthRequest = 110,
						HorizontalOptions = LayoutOptions.Start
					},
					new CustomLabel(UI.Styles.HistoryInvertTitle)
					{
						Text = "DESCRIPTION",
						HorizontalOptions = LayoutOptions.Start,
						WidthRequest = 250
					}
				}
			};


			var listViewHeaderLayout = new StackLayout()
			{
				Spacing = 0,
				Padding = 0,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.White,
				Children = { lblHeader, listViewHeaderRow }
			};

			// ToList copies the descriptions into a new list when the page is built, so entries
			// added to the source afterwards do not appear here.
			var statusInfoList = new CustomListView(typeof(StatusInfoCell))
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = UI.BackgroundGrey,
				Header = listViewHeaderLayout,
				ItemsSource = EarningsModel.PayoutModel.STATUS_DESCRIPTIONS.AsNotNull().ToList()
			};

			Content = statusInfoList;
		}

		/// <summary>
		/// Each row shows a fixed-width status name on the left and a word-wrapped description that
		/// fills the remaining width.
		/// </summary>
		private class StatusInfoCell : ViewCell
		{
			public StatusInfoCell()
			{
				var lblStatusName = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
				{
					HorizontalOptions = LayoutOptions.Start,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					VerticalTextAlignment = TextAlignment.Center,
					WidthRequest = 110
				};
				// The binding paths are the literal names "Key" and "Value". An item without those
				// properties leaves the labels blank rather than failing at build time.
				lblStatusName.SetBinding(CustomLabel.TextProperty, "Key");

				var lblStatusValue = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
				{
					HorizontalOptions = LayoutOptions.Start,
					WidthRequest = 250,
					LineBreakMode = LineBreakMode.WordWrap,
					FontSize = 14
				};
				lblStatusValue.SetBinding(CustomLabel.TextProperty, "Value");

				View = new StackLayout
				{
					Padding = 0,
					BackgroundColor = UI.White,
					Children =
					{
						new StackLayout
						{
							// There is no bottom padding here because the BoxView border added
							// below the row provides the separation between rows.
							Padding = new Thickness(10, 10, 10, 0),
							Spacing = 0,
							Children =
							{
								new StackLayout
								{
									Orientation = StackOrientation.Horizontal,
									Spacing = 0,
									Padding = 0,
									Children =
									{
										lblStatusName,
										new ContentView
										{
											HorizontalOptions = LayoutOptions.FillAndExpand,
											VerticalOptions = LayoutOptions.FillAndExpand,
											Content = lblStatusValue
										}
									}
								}
							}
						},
						new BoxView
						{
							Style = UI.Styles.BorderH
						},
					}
				};
			}
		}

	}
}
