/*
 * Registers a renderer for the standard web view element that adds nothing to the platform web
 * view renderer it extends.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.StandardWebView), typeof(talraRel.Android.StandardWebView_Android))]
namespace talraRel.Android
{
    public class StandardWebView_Android : WebViewRenderer
    {
        public StandardWebView_Android(Context context) : base(context)
        {            
        }
    }
}
