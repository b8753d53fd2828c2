/*
 * Shows one payout's summary above the list of its visits. The constructor reads the
 * PayoutHistoryEntryModel into labels for the date, amount, status, PayPal email and ID, and
 * estimated payment window. It adds an optional external-payment button and an email-change
 * button, stacks all of these in the list header above a DETAILS divider, and binds the visits as
 * list items. A PayoutEmailUpdatePage for the same entry is created up front, and its UpdateEmail
 * callback writes the new address back into the entry and refreshes the PayPal label. When the
 * entry has no usable visits, the constructor logs and returns before any content is set.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class PaymentsDetailPage : CustomPage
    {
        public PaymentsDetailPage(PayoutHistoryEntryModel entry, string title_override = null) : base()
        {
            // Mock entries take the caller's title_override, and further down they show "Total" in
            // place of a payment date.
            Title = entry?.is_mock == true ? title_override : "Payment Details";

            var visits = entry?.visits;
            // A null entry, a null or empty visit list, or a null first visit all stop
            // construction here. The page then keeps only its title and has no Content.
            if (visits == null || visits.Count == 0 || visits[0] == null)
            {
                Log.Write("PaymentsDetailPage()-> Error: Loaded payments detail page without any paymentDetails");
                return;
            }

            var intAmountCents = entry.amount_cents;

            // The custom format gives the full month name, the day without a leading zero, a comma
            // and the four-digit year.
            var lblAmount = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = entry.is_mock ? "Total" : entry.local_payment_date.ToString("MMMM %d, yyyy"),
                Style = UI.Styles.PaymentVisitsLabel
            };

            // Cents are divided by 100.0 and formatted with the current culture's currency
            // pattern. For example, 1234 becomes 12.34, which shows as $12.34 under en-US.
            var lblEarnings = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = $"{(intAmountCents == 0 ? 0.0 : (intAmountCents / 100.0)):C}",
                Style = UI.Styles.PaymentEarningsValueLabel
            };

            // Visibility depends on the raw payment_status string, while the text comes from the
            // separately formatted property. The same pairing is used for the email and ID labels
            // below.
            var lblPaymentStatusDetails = new CustomLabel(NamedSize.Medium, default(Color))
            {
                FormattedText = entry.payment_status_detail_formatted,
                IsVisible = entry.payment_status.IsValid(),
                HorizontalTextAlignment = TextAlignment.Center
            };

            var lblPayPal = new CustomLabel(NamedSize.Medium, default(Color))
            {
                FormattedText = entry.paypal_email_formatted,
                IsVisible = entry.paypal_email.IsValid(),
                HorizontalTextAlignment = TextAlignment.Center
            };
            var lblPayPalID = new CustomLabel(NamedSize.Medium, default(Color))
            {
                FormattedText = entry.paypal_id_formatted,
                IsVisible = entry.paypal_id.IsValid(),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // The tap-to-copy handler is attached only when the ID label is visible at
            // construction.
            if (lblPayPalID.IsVisible)
            {
                lblPayPalID.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        // The ID is checked again at tap time. The copy uses App.DeviceInfo, or
                        // the DependencyService implementation when that is null, and a 1.5-second
                        // toast then confirms it.
                        if (!string.IsNullOrEmpty(entry?.paypal_id))
                        {                            
                            (App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>()).CopyToClipboard(entry?.paypal_id);
                            await DependencyService.Get<Plugin.Toasts.IToastNotificator>().Notify(Plugin.Toasts.ToastNotificationType.Info, "Paypal ID copied to clipboard.", string.Empty, TimeSpan.FromSeconds(1.5));
                        }
                    })
                });
            }

            // The button starts hidden and grey, and only has_external_payment makes it appear.
            var btnExternalPayments = new CardButton()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };
            btnExternalPayments.Padding = new Thickness(5, 0, 5, 0);
            btnExternalPayments.Margin = new Thickness(0, 10, 0, 0);
            btnExternalPayments.View.Padding = new Thickness(10, 8);
            btnExternalPayments.TextColor = UI.PlaceholderGrey;
            btnExternalPayments.BorderColor = UI.PlaceholderGrey;

            if (entry.has_external_payment)
            {
                btnExternalPayments.IsVisible = true;
                btnExternalPayments.Text = $"{entry.external_payment_message.OnNullOrEmpty("View")}";
                btnExternalPayments.Label.FontAttributes = FontAttributes.Bold;

                // Only an entry with a URI gets the green, tappable style with the "(Tap to view)"
                // hint. Without a URI the button stays a grey, inert message.
                if (entry.external_payment_uri != null)
                {
                    btnExternalPayments.Text += "\n(Tap to view)";
                    btnExternalPayments.TextColor = UI.White;
                    btnExternalPayments.BorderColor = UI.Green;
                    btnExternalPayments.BackgroundColor = UI.Green;

                    btnExternalPayments.GestureRecognizers.Add(new TapGestureRecognizer()
                    {
                        Command = new Command(() =>
                        {
                            // Any exception from opening the URI is reported to TrackingHelper as
                            // a handled warning, so a bad link does not crash the page.
                            try
                            {
                                if (entry?.external_payment_uri != null)
                                {
                                    Device.OpenUri(entry.external_payment_uri);
                                }
                            }
                            catch (Exception ee)
                            {
                                TrackingHelper.TrackHandledException(ee, TrackingHelper.ExceptionSeverity.WARNING);
                            }
                        })
                    });
                }
            }

            var lblEstimatedPaymentWindow = new CustomLabel(NamedSize.Medium, default(Color))
            {
                Text = entry.estimated_payment_window,
                IsVisible = entry.estimated_payment_window.IsValid(),
                HorizontalTextAlignment = TextAlignment.Center
            };

            var btnChangeEmail = new CustomButton
            {
                Text = "UPDATE EMAIL FOR THIS PAYOUT",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsBanner = true,
                IsVisible = false
            };

            // Changing the email is offered only for payouts that are pending or failed.
            if (entry.payout_model_status == PayoutHistoryEntryModel.PayoutStatusEnum.pending ||
                entry.payout_model_status == PayoutHistoryEntryModel.PayoutStatusEnum.failed)
            {
                btnChangeEmail.IsVisible = true;
            }
            // The email page is built once and reused, so every tap on the button pushes this same
            // instance.
            var payoutHistoryEntryModel = new PayoutEmailUpdatePage(entry);
            payoutHistoryEntryModel.UpdateEmail += (string email) =>
            {
                // The entry object itself is changed here, so anything else holding the same
                // PayoutHistoryEntryModel also sees the new address.
                entry.paypal_email = email;
                lblPayPal.FormattedText = entry.paypal_email_formatted;
                lblPayPal.IsVisible = entry.paypal_email.IsValid();
            };

            // The flag ignores taps that arrive while a push is still running, which prevents the
            // same page from being pushed twice. It is cleared once PushAsync completes.
            var isNavigating = false;
            btnChangeEmail.Command = new Command(async () =>
            {
                if (isNavigating) return;
                isNavigating = true;
                await Navigation.PushAsync(payoutHistoryEntryModel);
                isNavigating = false;
            });

            var listViewHeaderLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor = Color.White,
                Spacing = 0,
                Padding = 0
            };

            var horizontalLayout1 = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = new Thickness(14, 14, 14, 8),
                Children =
                {
                    lblAmount,
                    lblEarnings,
                    lblPaymentStatusDetails,
                    lblPayPal,
                    lblPayPalID,
                    lblEstimatedPaymentWindow,
                    btnExternalPayments,
                    btnChangeEmail
                }
            };
            listViewHeaderLayout.Children.Add(horizontalLayout1);

            listViewHeaderLayout.Children.Add(new CustomDivider("DETAILS", false)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            });

            // The header layout built above becomes the list's Header, so the summary scrolls
            // together with the visit rows.
            var paymentDetailsList = new CustomListView(typeof(PaymentsDetailCell), false)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.BackgroundGrey,
                Header = listViewHeaderLayout,
                ItemsSource = visits
            };

            // Tapping a visit row only clears the selection so the row does not stay highlighted.
            // Rows do not navigate anywhere.
            paymentDetailsList.ItemTapped += (sender, e) => { paymentDetailsList.SelectedItem = null; };

            this.Content = paymentDetailsList;
        }
    }
}
