// Stand-in for Google Play services SafetyNet (Android.Gms.SafetyNet): the reCAPTCHA check; this device has no reCAPTCHA service, so it answers no token.
using System.Threading.Tasks;
using Android.Content;

namespace Android.Gms.SafetyNet
{
	public static class SafetyNetClass
	{
		public static SafetyNetClient GetClient(Context context) => new SafetyNetClient();
	}

	public class SafetyNetClient : Java.Lang.Object
	{
		/// <summary>The reCAPTCHA answer for the site key: no check can be made here, so no token.</summary>
		public Task<SafetyNetApiRecaptchaTokenResponse> VerifyWithRecaptchaAsync(string siteKey) =>
			Task.FromResult(new SafetyNetApiRecaptchaTokenResponse(null));
	}

	public class SafetyNetApiRecaptchaTokenResponse : Java.Lang.Object
	{
		internal SafetyNetApiRecaptchaTokenResponse(string tokenResult)
		{
			TokenResult = tokenResult;
		}

		public string TokenResult { get; }
	}
}
