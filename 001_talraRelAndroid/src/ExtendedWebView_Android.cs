/*
 * Extends the platform web view renderer with a JavaScript bridge, automatic height sizing and PDF
 * sharing. Page scripts call the object registered as ClientCallback, and its two exported methods
 * raise events that are forwarded to the shared element's BroadcastEvent and BroadcastValue. After
 * navigation, layout changes and picture events, the element's HeightRequest is set to the page's
 * content height once that height is known. A share request draws the current view onto a one-page
 * PDF in the documents folder and hands it to a send intent.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Java.Interop;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static talraRel.Android.MainActivity;
using System.Threading.Tasks;
using System.Collections.Generic;

using AW = Android.Webkit;
using PCLStorage;
using System.IO;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.ExtendedWebView), typeof(talraRel.Android.ExtendedWebView_Android))]
namespace talraRel.Android
{
    public class ExtendedWebView_Android : WebViewRenderer
    {
        private ExtendedWebView sharedWebView;
        private AW.WebView androidWebView;
        JsCallback jsCallback;
        List<Picture> loadedPictures;
        int intId;
        /// <summary>
        /// Lets the first empty-picture callback after loading finishes trigger one height update.
        /// </summary>
        bool pictureLoadCharge = true;

        public ExtendedWebView_Android(Context context) : base(context)
        {
        }
        public ExtendedWebView_Android(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            if (e != null && Control != null)
            {
                // The bridge object is created once, and its events stay bound to this renderer.
                if (jsCallback == null)
                {
                    jsCallback = new JsCallback();
                    jsCallback.OnJavascriptEvent += OnJavascriptEvent;
                    jsCallback.OnJavascriptValue += OnJavascriptValue;
                }
                if (androidWebView == null && Control != null)
                {
                    androidWebView = Control;
                    androidWebView.OnFocusChangeListener = new OnFocusChangeListener();
                    if(androidWebView.Settings!=null)
					{
						// JavaScript must be enabled for the page to reach the ClientCallback
						// interface registered on the next line.
						androidWebView.Settings.JavaScriptEnabled = true;
					}                    
					androidWebView.AddJavascriptInterface(jsCallback, "ClientCallback");
                }
                if (sharedWebView == null)
                {
                    sharedWebView = (ExtendedWebView)e.NewElement;
                }

                if (sharedWebView != null && androidWebView != null)
                {
                    // Height is recalculated after each navigation and each native layout change.
                    sharedWebView.Navigated += (sender, we) =>
                    {
                        UpdateHeightAsync();
                    };
                    androidWebView.LayoutChange += (sender, layoutArgs) =>
                    {
                        UpdateHeightAsync();
                    };
                    sharedWebView.OnShareRequest += ShareContent;
                    androidWebView.Picture += (sender, pictureArgs) =>
                    {
                        var webview = (AW.WebView)sender;
                        // An empty picture with progress at 100 means the page has finished
                        // loading; only the first such callback updates the height. Any non-empty
                        // picture always updates it.
                        if (pictureArgs?.Picture == null && webview != null && webview.Progress == 100 && pictureLoadCharge)
                        {
                            pictureLoadCharge = false;
                            UpdateHeightAsync();                            
                        }
                        else if(pictureArgs?.Picture != null || webview == null)
                        {
                            UpdateHeightAsync();
                        }
                    };
                }
            }
        }

        async Task ShareContent(string name, string subject)
        {
            await ShareWebView(androidWebView, name, subject);
        }

        public static async Task ShareWebView(AW.WebView webView, string name, string subject)
        {
            var context = MainActivity.CONTEXT ?? Forms.Context;

            // PdfDocument needs KitKat or later. Below that, or with no context or view, sharing
            // silently does nothing.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat ||
                context == null || webView == null) return;

            // Any exception in this block is caught and ignored, so a failed share shows nothing
            // to the user.
            try
            {
                // The PDF page uses the view's measured size, so content outside that width and
                // height is not on the page.
                int width = webView.MeasuredWidth;
                int height = webView.MeasuredHeight;

                global::Android.Graphics.Pdf.PdfDocument doc = new global::Android.Graphics.Pdf.PdfDocument();
                name = $"{name}.pdf";
                var folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                var folder = await FileSystem.Current.GetFolderFromPathAsync(folderPath);
                var stream = await GetOutputStream(context, folder, name);
                // Same folder and file name as the stream, used below to build the URI of the
                // shared file.
                var path = $"{folderPath}/{name}";
                var pageInfo = new global::Android.Graphics.Pdf.PdfDocument.PageInfo.Builder(width, height, 1).Create();
                // start a page
                var page = doc.StartPage(pageInfo);

                var canvas = page.Canvas;
                var paint = new global::Android.Graphics.Paint();

                webView.Draw(canvas);

                // finish the page
                doc.FinishPage(page);
                // write the document content
                doc.WriteTo(stream);
                // close the document
                doc.Close();
                // Flushed and closed before sending, so the receiving app reads the complete file.
                stream.Flush();
                stream.Close();

                var intent = new Intent(Intent.ActionSend);
                var type = Java.Net.URLConnection.GuessContentTypeFromName(name);
                intent.SetType(type);
                // The subject is the caller's text followed by today's date as month name, day and
                // year.
                intent.PutExtra(Intent.ExtraSubject, $"{subject} {DateTime.Now.ToString("MMMM dd, yyyy")}");
                using (var file = new Java.IO.File(path))
                {
                    intent.PutExtra(Intent.ExtraStream, ImageHelper_Android.GetUri(context ,file, true, false));
                }
                // GrantReadUriPermission lets the receiving app open the file URI attached above.
                intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
                MainActivity.CONTEXT.StartActivity(intent);
            }
            catch (Exception)
            {
            }
        }

        public override bool RequestFocus(FocusSearchDirection direction, global::Android.Graphics.Rect previouslyFocusedRect)
        {
            return base.RequestFocus(direction, previouslyFocusedRect);                 
        }

        public void OnJavascriptEvent(string eventId)
        {
            sharedWebView?.BroadcastEvent(eventId);
        }

        public void OnJavascriptValue(string valueKey, string value)
        {
            sharedWebView?.BroadcastValue(valueKey, value);
        }

        static async Task<Stream> GetOutputStream(Context context, IFolder folder, string fileName)
        {
            // Defaults apply when no name or folder is given, and the file is created only if it
            // is missing.
            fileName = fileName ?? "merch_summary.pdf";
            folder = folder ?? FileSystem.Current.LocalStorage;
            if (await folder.CheckExistsAsync(fileName) != ExistenceCheckResult.FileExists)
            {
                await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            }

            var file = await folder.GetFileAsync(fileName);
            var output = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite);
            // Truncates an existing file so a shorter new PDF does not keep leftover bytes from
            // the old one.
            output.SetLength(0);
            return output;
        }

        static int count = 1;
        private async Task UpdateHeightAsync()
        {
            // Only ArgumentException and ObjectDisposedException are caught and ignored; any other
            // exception is not caught here.
            try
            {
                if (androidWebView != null && sharedWebView != null)
                {
                    // Polls up to 20 times at 100 ms, about two seconds, for a non-zero content
                    // height. If it stays zero, the element's height is left unchanged.
                    int retry_times = 20;
                    while (androidWebView.ContentHeight == 0 && retry_times-- > 0)
                    {
                        await Task.Delay(100);
                    }
                    if (androidWebView.ContentHeight > 0)
                    {
                        sharedWebView.HeightRequest = androidWebView.ContentHeight;
                    }

                }
            }
            catch (ArgumentException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            return;
        }

        class JsCallback : Java.Lang.Object
        {
            public delegate void JavascriptEventArgs(string eventId);

            public delegate void JavascriptKeyValueArgs(string valueKey, string value);

            public event JavascriptEventArgs OnJavascriptEvent;

            public event JavascriptKeyValueArgs OnJavascriptValue;

            /// <summary>
            /// Export and JavascriptInterface let page scripts call this method as
            /// ClientCallback.JavascriptEvent(eventId); it raises the call again as a .NET event.
            /// </summary>
            [Export("JavascriptEvent")]
            [JavascriptInterface]
            public void JavascriptEvent(string eventId)
            {
                OnJavascriptEvent?.Invoke(eventId);
            }


            /// <summary>
            /// Called from scripts as ClientCallback.JavascriptValue(key, value) and forwarded to
            /// OnJavascriptValue subscribers.
            /// </summary>
            [Export("JavascriptValue")]
            [JavascriptInterface]
            public void JavascriptValue(string valueKey, string value)
            {
                OnJavascriptValue?.Invoke(valueKey, value);
            }
        }
    }
}
