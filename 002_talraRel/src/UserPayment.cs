namespace talraRel
{
    /// <summary>
    /// A user's payment still pending, in cents.
    /// </summary>
    public class UserPayment
    {
        public int pending_payment_cents { get; set; }

        public string pending_payment_amount_formatted => pending_payment_cents.FormatCents();

        public bool show_pending_payment => pending_payment_cents > 0;
    }
}
