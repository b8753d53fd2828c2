/*
 * Registers a renderer for the document web view element; it only passes its context to the
 * platform web view renderer.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.DocumentWebView), typeof(talraRel.Android.DocumentWebView_Android))]
namespace talraRel.Android
{
    public class DocumentWebView_Android : WebViewRenderer
    {
        public DocumentWebView_Android(Context context) : base(context)
        {
                         
        }
    }
}
