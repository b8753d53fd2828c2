/*
 * Popup that asks for a written reason before an assignment can start despite an inaccurate
 * location, and hands that text to the caller's OverrideCallback.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using static talraRel.UI;

namespace talraRel
{
	public class OverrideReasonPopupTab : SimplePopupTab
	{
		CustomEditor reasonText;
		OverrideCallback callback;

		public OverrideReasonPopupTab(CustomPage page, string message, OverrideCallback callback) : base(page, null, true)
		{
			this.callback = callback;

			Padding = 20;
			Children.Add(new CustomLabel(Styles.LabelCondensedLarge) { Text = message });

			reasonText = new CustomEditor { Style = Styles.EditorDefault, Keyboard = App.IsIos ? Keyboard.Chat : Keyboard.Text, HeightRequest = 200 };
			var startSurveyButton = new CustomButton
			{
				Text = "Start",
				IsBanner = true,
				Command = new Command(async () => {
					await Start();
				})
			};

			Children.Add(reasonText);
			Children.Add(startSurveyButton);

			UpdateLayout();
		}

		/// <summary>
		/// Null or empty text keeps the popup open and shows an alert; text made only of whitespace
		/// still passes this check. Otherwise the callback runs first, and then the popup is
		/// dismissed.
		/// </summary>
		async Task Start()
		{
			if (string.IsNullOrEmpty(reasonText.Text)) {
				await page.DisplayAlert("Error", "Please explain reasons for inaccurate location to start the assignment.", "OK");
				return;
			}

			callback?.OverrideCompleted(reasonText.Text);
			page.DismissPopup();
		}

	}
}
