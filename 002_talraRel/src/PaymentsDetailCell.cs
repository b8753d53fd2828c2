/*
 * Builds a list row for one payment detail: a word-wrapped title with a right-aligned reward
 * amount, then subtitle, message, a list of bonus messages, time credit and duplicate-bonus lines,
 * followed by a horizontal border. Every element takes its content from a property of the row's
 * binding context, and most also bind IsVisible through a converter, so which lines appear depends
 * on those converters and the values present.
 */
using System.Collections.Generic;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class PaymentsDetailCell : ViewCell
    {
        public PaymentsDetailCell()
        {
            var title = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            title.SetBinding(Label.TextProperty, new Binding("title"));

            // Kept at the end of the title row with a minimum width request of 120; its visibility
            // is derived from the raw reward_cents value by VisibilityIntConverter while its text
            // comes from the formatted property.
            var paymentReward = new CustomLabel(UI.Styles.PaymentDetailValueLabel)
            {
                MinimumWidthRequest = 120,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            paymentReward.SetBinding(Label.TextProperty, new Binding("reward_cents_formatted"));
            paymentReward.SetBinding(IsVisibleProperty, new Binding("reward_cents", converter: new VisibilityIntConverter()));

            var subtitle = new CustomLabel(UI.Styles.PaymentDetailDetailsLabel);
            subtitle.SetBinding(Label.TextProperty, new Binding("subtitle"));
            subtitle.SetBinding(IsVisibleProperty, new Binding("subtitle", converter: new VisibilityConverter()));

            var message = new CustomLabel(UI.Styles.PaymentDetailMemoLabel);
            message.SetBinding(Label.TextProperty, new Binding("message"));
            message.SetBinding(IsVisibleProperty, new Binding("message", converter: new VisibilityConverter()));

            var time_credit = new CustomLabel(UI.Styles.PaymentDetailMemoLabel);
            time_credit.SetBinding(Label.TextProperty, new Binding("time_credit_formatted"));
            time_credit.SetBinding(IsVisibleProperty, new Binding("time_credit_formatted", converter: new VisibilityConverter()));

            var messagesLayout = new BindableStackLayout(false)
            {
                Spacing = 0
            };
            // Each bonus message is a plain string, so the template's label binds to ".", the item
            // itself.
            messagesLayout.ItemDataTemplate = new DataTemplate(() =>
            {
                var c = new ViewCell();
                var bonusMessage = new CustomLabel(UI.Styles.PaymentDetailMemoLabel);
                bonusMessage.SetBinding(Label.TextProperty, new Binding("."));

                c.View = bonusMessage;
                return c;
            });
            // Visible only when HasItems is true for bonus_messages; the same path also feeds
            // ItemsSource, which renders one templated label per string.
            messagesLayout.SetBinding(IsVisibleProperty, "bonus_messages", converter: new TemplateConverter<List<string>, bool>(x => x.HasItems()));
            messagesLayout.SetBinding(BindableStackLayout.ItemsSourceProperty, "bonus_messages");

            var duplicate = new CustomLabel(UI.Styles.PaymentDetailMemoLabel);
            duplicate.SetBinding(Label.TextProperty, new Binding("duplicate_bonus_message"));
            duplicate.SetBinding(IsVisibleProperty, new Binding("duplicate_bonus_message", converter: new VisibilityConverter()));

            this.View = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                BackgroundColor = UI.White,
                Children = {
                    new StackLayout {
                        // Padding of 10 on three sides and none at the bottom puts the border
                        // straight after the last visible line.
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(10,10,10,0),
                        Spacing = 0,
                        Children = {
                            new StackLayout {
                                Orientation = StackOrientation.Horizontal,
                                Spacing = 0 ,
                                Padding = 0,
                                Children = {
                                    title,
                                    paymentReward
                                }
                            },
                            subtitle,
                            message,
							messagesLayout,
                            time_credit,
                            duplicate
                        }
                    },
                    new BoxView {Style = UI.Styles.BorderH}
                }
            };
        }
    }
}
