/*
 * Shows a badge payload's HTML in a WebView that is inflated into this layout, and can share the
 * rendered page. The constructor inflates the layout and finds the WebView, which Bind and
 * ShareBadge both depend on. Bind must run before ShareBadge, or the shared page has no badge
 * content.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;
using static talraRel.ShippingRequestPayload;

namespace talraRel.Android
{
	public class BadgeView : LinearLayout
    {
		private View view { get; set; }
		private WebView webView { get; set; }
		
		private BadgeRequestPayload model { get; set; }
		        
        public BadgeView(Context context) : base(context)
        {
            this.SetupView();
        }

        public void Bind(BadgeRequestPayload model)
        {
            this.model = model;
            // A null base URL loads the page as about:blank, so relative resource paths in the
            // HTML do not resolve.
            this.webView.LoadDataWithBaseURL(null, model.html, "text/html", "UTF-8", null);
        }

        public void ShareBadge()
        {
            // Sharing happens only after the permission callback reports a grant. A denial returns
            // silently and nothing is shared.
            PermissionUtils.RequestExternalStoragePermission(async (granted) =>
            {
                if (!granted)
                {
                    return;
                }

                ShareHelper_Android share_helper = new ShareHelper_Android();
                await ExtendedWebView_Android.ShareWebView(webView, "survey_badge", subject: "Merchandiser Credentials");
            });
        }

        private void SetupView()
        {
            //Setup
            var inflator = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
            this.view = inflator.Inflate(Resource.Layout.view_badge_webview, this, true);

            //Setup references
            this.webView = FindViewById<WebView>(Resource.Id.webView);
        }
    }
}
