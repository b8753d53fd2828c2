/*
 * Opens the support chat in a web page, passing the logged-in user's URL-encoded full name and
 * email as query values, or the literal unknown for both otherwise.
 */
using System.Net;
using Xamarin.Forms;
using talraRel;

namespace talraRel
{
	public class SupportPage : WebPage
	{
	    public SupportPage(bool is_modal = false) 
            : base(App.User != null && App.User.IsLoggedIn() ? 
                  string.Format("https://chat.host.example/Home/Chat?name={0}&email={1}", WebUtility.UrlEncode(App.User.full_name), WebUtility.UrlEncode(App.User.email))
                  : string.Format("https://chat.host.example/Home/Chat?name=unknown&email=unknown"), 
                  "Support", is_modal, null)
		{

		}
	}
}
