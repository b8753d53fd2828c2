/*
 * Holds a cash-out request's email, account type and optional coordinates; the account type starts
 * as the PayPal constant.
 */
namespace talraRel
{
	public class CashoutModel
    {
		public const string CASHOUT_PAYPAL = "PayPal";
		public const string CASHOUT_OTHER = "Other";
		public string email { get; set; }
		public string account_type { get; set; }
		public double? latitude { get; set; }
		public double? longitude { get; set; }

		public CashoutModel()
		{
			account_type = CASHOUT_PAYPAL;
		}
	}
}
