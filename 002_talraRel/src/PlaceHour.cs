/*
 * Renders one day of business hours as a two-column row. The day name sits on the left; the right
 * holds either a red Closed label or one line per open period. Today's row uses the demi-bold
 * font. When the day is neither closed nor has hours, the right column stays empty and the day
 * name is hidden.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class PlaceHour : Grid
	{
		public PlaceHour(BusinessHour businessHour)
		{
			Padding = new Thickness(10, 0, 10, 0);
			HorizontalOptions = LayoutOptions.FillAndExpand;

			ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			// The day name is hidden when no hours are listed, unless the day is marked closed.
			Children.Add
			(
				new CustomLabel(UI.Styles.PlaceDetailInfoRegular)
				{
					Text = DayOfWeek(businessHour.day_of_week),
					IsVisible = businessHour.closed == true || (businessHour.hours != null && businessHour.hours.HasItems()),
					HorizontalOptions = LayoutOptions.Start,
					FontFamily = (int)DateTime.Today.DayOfWeek == businessHour.day_of_week ? UI.FontCondensedDemiBold : UI.FontCondensed
				}, 0, 0
			);

			if (businessHour.closed == true)
			{
				Children.Add
				(
					new StackLayout{
						HorizontalOptions = LayoutOptions.EndAndExpand,
						Orientation = StackOrientation.Vertical,
						Spacing = 0,
						Children = {
							new CustomLabel(UI.Styles.PlaceDetailInfoRegular)
							{
								Text = "Closed",
								TextColor = UI.Red,
								IsVisible = businessHour.closed
							}
						}
					}, 1, 0
				);
			}
			else if (businessHour.hours != null && businessHour.hours.HasItems())
			{
				StackLayout timesSl = new StackLayout()
				{
					HorizontalOptions = LayoutOptions.EndAndExpand,
					Orientation = StackOrientation.Vertical,
					Spacing = 0
				};

				foreach (OpenHour hour in businessHour.hours)
				{
					// MinValue marks a failed parse. The empty catch swallows bad or missing
					// strings, so the raw stored value is displayed instead.
					DateTime open = DateTime.MinValue;
					DateTime close = DateTime.MinValue;

					try
					{
						// Times are 24-hour "HHmm" strings, so "1730" shows as "5:30PM" and "0900"
						// as "9AM".
						open = DateTime.ParseExact(hour.open, "HHmm", null);
						close = DateTime.ParseExact(hour.close, "HHmm", null);
					}
					catch { }

					// Each open/close pair becomes its own line, so several periods in one day
					// stack vertically.
					timesSl.Children.Add
					(
						new CustomLabel(UI.Styles.PlaceDetailInfoRegular)
						{
							Text = $"{ (open != DateTime.MinValue ? open.ToString(open.Minute == 0 ? "htt" : "h:mmtt") : hour.open)} - { (close != DateTime.MinValue ? close.ToString(close.Minute == 0 ? "htt" : "h:mmtt") : hour.close) }",
							IsVisible = businessHour.closed != true,
							FontFamily = (int)DateTime.Today.DayOfWeek == businessHour.day_of_week ? UI.FontCondensedDemiBold : UI.FontCondensed
						}
					);
				}

				Children.Add(timesSl, 1, 0);
			}
		}

		/// <summary>
		/// Maps 0 to Sunday through 6 to Saturday, the same numbering as System.DayOfWeek, which
		/// the today check relies on. Any other value gives an empty name.
		/// </summary>
		string DayOfWeek(int day)
		{
			switch (day)
			{
				case 0:
					return "Sunday";
				case 1:
					return "Monday";
				case 2:
					return "Tuesday";
				case 3:
					return "Wednesday";
				case 4:
					return "Thursday";
				case 5:
					return "Friday";
				case 6:
					return "Saturday";
				default:
					return "";
			}
		}
	}
}
