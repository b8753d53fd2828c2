/*
 * Builds a first-time notice that lists a project's special rules, with one titled section for
 * each condition the caller flags. Each true flag, and a positive hourly rate, appends a heading
 * label and a body label to the tab's children. The sections always come in a fixed order: hourly
 * pay, claiming, recurring visits, requesting, shipping, printing, then the assignment timer. The
 * flags are independent, so any mix of sections can appear. With every flag false and a rate of
 * zero or less, nothing but the padding is set.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class FirstTimeNoticePopupTab : SimplePopupTab
    {
        public FirstTimeNoticePopupTab(CustomPage page, bool first_claiming, bool first_recurring, bool first_requesting, bool first_shipping, bool first_printing, bool first_assignment_timer, int hourly_reward_cents) : base(page)
        {
            this.Padding = 10;


            // The rate is in cents, and only a positive value shows the hourly section, so zero or
            // a negative number hides it.
            if(hourly_reward_cents > 0)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Hourly Project",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                // Dividing by the decimal literal 100m keeps the cents exact, and :C formats with
                // the current culture's currency, so 1250 cents shows as 12.50 with that culture's
                // symbol, such as $12.50 under en-US. The trailing blank lines widen the gap
                // before the next section.
                this.Children.Add(new CustomLabel
                {
                    Text = $"This project contains 'Hourly Payment': {(hourly_reward_cents / 100m):C}/HR.\n\n",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            // Every section follows the same pattern: a start-aligned heading in
            // PaymentEarningsLabel style enlarged to size 19, then a body in LabelDefault at size
            // 15. A new section should copy both labels so it matches the others.
            if (first_claiming)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Claiming Required",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project requires you to claim stores.\n\nClick on a nearby store to claim it. If you're the first to claim that store, then you will be assigned that store; Otherwise, you will join a waiting list for that store.\n\nYou will be expected to complete your assignment within the time limit specified for this project (failure to do so may affect your chances of being assigned other stores).",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            // Recurring and claiming are separate flags, so a project flagged for both shows both
            // sections, one after the other.
            if (first_recurring)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Recurring Projects",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project requires multiple store visits for each location.\n\nOnce assigned, your assignment will indicate the frequency for these revisits.\n\nYou may use the \"Weekly Agenda\" page to view a schedule of your upcoming revisits.",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            // The requesting text differs from the claiming text: a request always joins a waiting
            // list, while a claim assigns the store to whoever claims it first.
            if (first_requesting)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Requesting Required",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project requires you to request stores.\n\nClick on a nearby store to request it. Once requested, you will join a waiting list for that store.\n\nIf approved, you will be contacted by Contoso about your newly assigned store. Once approved, please make sure to complete the assignment before the expiration date (failure to do so may affect your chances of being assigned other stores).",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            // The shipping and printing bodies each repeat the expiration warning from requesting,
            // because any subset of sections can be shown and each one must stand alone.
            if (first_shipping)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Shipping Required",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project requires the shipment of materials to you before you can complete assignments.\n\nIf assigned, you will be contacted by Contoso about your newly assigned stores and how you will receive the shipped materials. Once approved, please make sure to complete the assignment before the expiration date (failure to do so may affect your chances of being assigned other stores).",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            if (first_printing)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Printing Required",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project requires the printing of one or more attachments before you can complete assignments.\n\nIf you are assigned, you will be required to print the attachments prior to completing your scheduled assignment. You can access your project attachments from within the app or from our web application at https://app.contoso.example. Once approved, please make sure to complete the assignment before the expiration date (failure to do so may affect your chances of being assigned other stores).",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }

            // The timer section comes last. Any new section should be added before the
            // UpdateLayout call so it is in place when that call runs.
            if (first_assignment_timer)
            {
                this.Children.Add(new CustomLabel
                {
                    Text = "Timed Assigment Projects",
                    Style = UI.Styles.PaymentEarningsLabel,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = 19
                });

                this.Children.Add(new CustomLabel
                {
                    Text = "This project features a countdown timer that will start once you start an assignment.\n\nOnce an assignment is started, the assignment timer will start counting down and you will have until that timer ends to complete and upload the work for the project.\n\nIf the timer reaches the end, your assignment will be auto-uploaded.",
                    Style = UI.Styles.LabelDefault,
                    FontSize = 15
                });
            }




            this.UpdateLayout();
        }
    }
}
