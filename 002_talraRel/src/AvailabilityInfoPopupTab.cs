/*
 * Shows a fixed set of questions and answers about the daily availability chart. For each
 * dictionary entry it adds a large heading label with the key, a smaller body label with the
 * value, and a padded spacer, all inside one padded stack added to the tab.
 */
using Xamarin.Forms;
using NControl.Abstractions;
using NGraphics;
using Plugin.Connectivity;

using Survey;

using System.Collections.Generic;

using Color = Xamarin.Forms.Color;
using TextAlignment = Xamarin.Forms.TextAlignment;

namespace talraRel
{
	public class AvailabilityInfoPopupTab : SimplePopupTab
	{
		public AvailabilityInfoPopupTab(CustomPage page) : base(page, null, true)
		{
			var container = new StackLayout 
			{
				Padding = 10
			};

			// Each key becomes a heading and its value the text shown under it.
			foreach(string blurb in infos.Keys)
			{
				container.Children.Add(new CustomLabel(NamedSize.Medium, default(Color))
				{
					Text = blurb,
					Style = UI.Styles.PaymentEarningsLabel,
					HorizontalTextAlignment = TextAlignment.Start,
					FontSize = 19
				});

				container.Children.Add(new CustomLabel(UI.Styles.LabelProjectTitle)
				{
					Text = infos[blurb],
					Style = UI.Styles.LabelDefault,
					FontSize = 15
				});

				// An empty view with padding 4 separates one question from the next.
				container.Children.Add(new ContentView { Padding = 4 });
			}

			this.Children.Add(container);
			this.UpdateLayout();
		}

		/// <summary>
		/// Static, so every instance of this tab shares the same text.
		/// </summary>
		private static Dictionary<string, string> infos = new Dictionary<string, string>()
		{
			{ "What is it?", "The daily availability chart will appear on every daily page. It allows a convenient way for you to let us know when you're available for that day." },
			{ "How will it be used?", "We'll use the information that you provide to make future assignment suggestions, and to match you with assignments that work best with your daily schedule." },
			{ "Do I need to mark my availability?", "Nope. It's simply an optional feature that helps us grant assignments to you in a more timely manner." },
		};
	}
}
