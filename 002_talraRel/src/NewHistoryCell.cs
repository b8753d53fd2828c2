/*
 * Builds a list row for a payment history entry: a title line above a date line, padded on a white
 * background and closed by a horizontal border, all filled from bindings on the row's context.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class NewHistoryCell : ViewCell
    {
        public NewHistoryCell()
        {
            // Tail truncation keeps the title to one line, cutting off text that does not fit.
            var title = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
            {
                LineBreakMode = LineBreakMode.TailTruncation
            };
            title.SetBinding(Label.TextProperty, new Binding("title_and_reward"));

            // Pushed to the end of its row with right-aligned text and a minimum width request of
            // 140.
            var statusLabel = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
            {
                MinimumWidthRequest = 140,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            statusLabel.SetBinding(Label.TextProperty, new Binding("status_formatted"));

            var date = new CustomLabel(UI.Styles.PaymentDetailDetailsLabel);
            date.SetBinding(Label.TextProperty, new Binding("subtitle_and_date"));

            var pendingAmountLabel = new CustomLabel(UI.Styles.PaymentDetailDetailsLabel)
            {
                MinimumWidthRequest = 100,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // Typed bindings against UserPayment: text comes from pending_payment_amount_formatted
            // and visibility from show_pending_payment, so the label hides when that flag is
            // false.
            pendingAmountLabel.SetBinding<UserPayment>(Label.TextProperty, x => x.pending_payment_amount_formatted);
            pendingAmountLabel.SetBinding<UserPayment>(IsVisibleProperty, x => x.show_pending_payment);

            this.View = new StackLayout
            {
                Padding = 0,
                BackgroundColor = UI.White,
                Children = {
                    new StackLayout {
                        // Padding of 10 on left, top and right but none at the bottom places the
                        // border directly under the date line.
                        Padding = new Thickness(10,10,10,0),
                        Spacing = 0,
                        Children = {
                            new StackLayout { Orientation = StackOrientation.Horizontal, Children = {
                                    title
                                }, Spacing = 0, Padding = 0 },
                            new StackLayout { Orientation = StackOrientation.Horizontal, Children = { date }, Spacing = 0 ,Padding = 0}
                        }
                    },
                    new BoxView {Style = UI.Styles.BorderH}
                }
            };
        }
    }
}
