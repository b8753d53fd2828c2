/*
 * Shows a notice that the device's OS version is older than the one the app will keep supporting,
 * followed by what that means and how to update. The OS name comes from App.IsIos and is inserted
 * into each paragraph. The supported string is inserted verbatim, so the caller passes it already
 * formatted for display.
 */
using Xamarin.Forms;
using static talraRel.UI;

namespace talraRel
{
    public class OSVersionNoticePopupTab : SimplePopupTab
	{
        public OSVersionNoticePopupTab(CustomPage page, string supported) : base(page, null, true)
		{
			Padding = 10;
			var osName = App.IsIos ? "iOS" : "Android";

			var t1 = new CustomLabel(NamedSize.Medium) { Text = $"Your version of {osName} is out of date and we will be discontinuing support for this version in an upcoming update to this app. Please update to {osName} version {supported} or later." };
			Children.Add(t1);

			var t2 = new CustomLabel(Styles.LabelBoldMedium) { Text = $"What this means:" };
			Children.Add(t2);

			var t3 = new CustomLabel(NamedSize.Medium) { Text = $"You will be unable to update to later versions of this application until you update your version of {osName}. You will still be able to use this version of the application without any issues for the foreseeable future." };
			Children.Add(t3);

			var t4 = new CustomLabel(Styles.LabelBoldMedium) { Text = $"How to update:" };
			Children.Add(t4);

			// Apart from the OS name, this is the only paragraph that differs by platform: the
			// settings menu path is spelled out for iOS, and a separate one for every other
			// platform.
			var t5 = new CustomLabel(NamedSize.Medium);
			if (App.IsIos) {
				t5.Text = $"You can update your version of {osName} by going to Settings -> General -> Software Update on your device. If you have any questions, feel free to reach out via the Messages page in the app.";
			} else {
				t5.Text = $"You can update your version of {osName} by going to Settings -> About Phone -> System Updates. If you have any questions, feel free to reach out via the Messages page in the app.";
			}
			Children.Add(t5);

			UpdateLayout();
		}
	}
}
