/*
 * Shows the user's payout history as a grouped list, with a total-paid banner in the list header.
 * The constructor takes a PayoutHistoryModel, fills the banner from it, and wires row taps to open
 * a PaymentsDetailPage for the tapped entry. It then binds the grouped payouts through
 * UpdateEarningsList. The model is read only during construction, pull-to-refresh is turned off,
 * and nothing here reloads the data.
 */
using System;
using Plugin.Toasts;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class PaymentsHistoryPage : CustomPage
    {
        private CustomListView historyList;
        private CustomLabel totalPaidLabel;
        private StackLayout historyLayout;

        private IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
        PayoutHistoryModel earnings;

        public PaymentsHistoryPage(PayoutHistoryModel earnings) : base()
        {
            Title = "Payment History";
            Icon = "wallet.png";
            this.earnings = earnings;

            historyList = new CustomListView(typeof(EarningsCell), true)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                GroupHeaderTemplate = new DataTemplate(typeof(EarningsHeaderCell)),
                BackgroundColor = UI.BackgroundGrey
            };

            historyList.IsPullToRefreshEnabled = false;

            // The selection is cleared before navigating, so the row is not highlighted when the
            // user comes back. A tap whose item is null does nothing beyond clearing.
            historyList.ItemTapped += async (sender, e) =>
            {
                var model = (PayoutHistoryEntryModel)e?.Item;
                historyList.SelectedItem = null;
                if (model != null)
                {
                    await Navigation.PushAsync(new PaymentsDetailPage(model), App.ShouldAnimate);
                }
            };

            // This placeholder text is replaced with the real total a few lines below.
            totalPaidLabel = new CustomLabel(UI.Styles.PaymentTotalPaidLabel)
            {
                Text = "You've been paid a total of $0.00"
            };

            historyLayout = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new ContentView
                    {
                        Padding = new Thickness(10, 12),
                        Content = totalPaidLabel
                    },
                    new BoxView
                    {
                        Style = UI.Styles.BorderH
                    }
                },
                IsVisible = true
            };

            // Putting the banner in the list header lets it scroll together with the grouped rows.
            historyList.Header = new StackLayout()
            {
                Spacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children = { historyLayout }
            };

            // The earnings model is dereferenced here with no null check, so the constructor
            // requires a non-null model.
            totalPaidLabel.Text = $"You've been paid a total of {this.earnings.paid_processing_formatted}";
            // The total banner is shown only when the model has at least one payout entry.
            historyLayout.IsVisible = this.earnings.payout_entries.HasItems<PayoutHistoryEntryModel>();

            Content = historyList;

            UpdateEarningsList();
        }

        /// <summary>
        /// Binds the list to the model's grouped payouts, or to nothing when the model is null.
        /// </summary>
        private void UpdateEarningsList()
        {
            if (earnings == null)
            {
                historyList.ItemsSource = null;
                return;
            }

            // Setting the source to null before assigning makes the list drop its old rows, even
            // if grouped_payouts returns the same collection instance as before.
            historyList.ItemsSource = null;
            historyList.ItemsSource = earnings.grouped_payouts;
        }
    }
}
