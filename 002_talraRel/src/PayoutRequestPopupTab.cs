/*
 * Builds the body of a payout request popup from a PayoutRequestModel. It shows a centered
 * label/value row for the PayPal email and another for the available amount, each only when that
 * field is non-empty, and then the message text.
 */
using Xamarin.Forms;
using static talraRel.UI;

namespace talraRel
{
    public class PayoutRequestPopupTab : BindablePopupTab<PayoutRequestAction, PayoutRequestModel>
	{
        public PayoutRequestPopupTab(CustomPage page, PayoutRequestModel request) : base(page, null, true)
		{
			var layout = new StackLayout { Padding = new Thickness(10, 0) };

			if (!string.IsNullOrEmpty(request.email)) {
				var paypal = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };
				paypal.Children.Add(new CustomLabel(Styles.LabelBoldMedium) { Text = "Paypal Email:" });
				paypal.Children.Add(new CustomLabel(NamedSize.Medium) { Text = request.email });
				layout.Children.Add(paypal);
			}

			if (!string.IsNullOrEmpty(request.available_amount)) {
				var paypal = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };
				paypal.Children.Add(new CustomLabel(Styles.LabelBoldMedium) { Text = "Current Available Amount:" });
				paypal.Children.Add(new CustomLabel(NamedSize.Medium) { Text = request.available_amount });
				layout.Children.Add(paypal);
			}

			layout.Children.Add(new CustomLabel(NamedSize.Medium) { Text = request.message });
			Children.Add(layout);
			// The request also becomes the binding context, so bindings resolved against this tab
			// see the same model whose fields were copied into the labels above.
			BindingContext = request;
		}
	}
}
