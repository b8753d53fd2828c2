/*
 * Data shapes for a payout request and a payout email change: a request carries the available
 * amount, email, message and extra actions, each action a title, a destructive flag and an async
 * callback.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
	public class PayoutRequestModel
	{
		public List<PayoutRequestAction> other_actions { get; set; }
		public string email { get; set; }
		public string message { get; set; }
		public string available_amount { get; set; }
	}

	public class PayoutRequestAction : ISimpleAction
	{
		public string title { get; set; }
		public bool is_destructive { get; set; }
		public OnSelectedDelegate onSelected { get; set; }

		/// <summary>
		/// Handlers receive both the page and the whole request, and return a Task so the action
		/// can be awaited.
		/// </summary>
		public delegate Task OnSelectedDelegate(CustomPage page, PayoutRequestModel request);
	}

	public class PayoutEmailUpdateModel : Model
	{
		public string user_id { get; set; }
		public string new_email { get; set; }
		public string old_email { get; set; }
		public bool success { get; set; }
		public string message { get; set; }
	}
}
