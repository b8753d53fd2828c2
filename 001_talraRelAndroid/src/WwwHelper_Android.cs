/*
 * Runs JavaScript in off-screen WebViews and hands results back through callbacks; it also saves a
 * screenshot of a WebView to the media store and clears the WebView cache. Below API 19 the script
 * is wrapped in an HTML page that calls back into a Java object registered as "CSharp"
 * (JsInterface or JsListInterface). On API 19 and later it goes through EvaluateJavascript, and
 * the value arrives in JavaScriptResult or JavaScriptListResult. Each call stores its objects in a
 * JsWrapper kept in the static jsWrappers list, which keeps the WebView and callbacks reachable
 * until the result comes back; the result handler then removes the wrapper.
 */
[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.WwwHelper_Android))]
namespace talraRel.Android
{
    using Survey.TransitionLogic;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::Android.App;
    using global::Android.Content;
    using global::Android.Content.PM;
    using global::Android.Graphics;
    using global::Android.OS;
    using global::Android.Provider;
    using global::Android.Runtime;
    using global::Android.Views;
    using global::Android.Webkit;
    using global::Android.Widget;

    public class WwwHelper_Android:IWwwHelper, IJavascriptEngine
    {
        /// <summary>
        /// Shared by all instances; a wrapper stays here from the moment its script starts until
        /// its result handler removes it.
        /// </summary>
        public static List<JsWrapper> jsWrappers = new List<JsWrapper>();
        
        /// <summary>
        /// Any exception while setting up is swallowed, and in that case callback is never invoked.
        /// </summary>
        public void EvalJs(string js, Action<string> callback)
        {
            try
            {
                JsWrapper jsWrapper = new JsWrapper();
                jsWrapper.jsResultCallback = new JavaScriptResult {wrapper = jsWrapper};
                jsWrapper.webView = new WebView(MainActivity.CONTEXT);
                jsWrapper.webView.Settings.JavaScriptEnabled = true;
                if ((int) Build.VERSION.SdkInt < 19)
                {
                    jsWrapper.jsInterface = new JsInterface(MainActivity.CONTEXT, jsWrapper);
                    jsWrapper.webView.AddJavascriptInterface(jsWrapper.jsInterface, "CSharp");
                    // On the old path the script runs as a function body, so only a value it
                    // returns reaches CSharp.onResult.
                    string html = "<html><body><script>CSharp.onResult((function(){" + js + "}).call(this));</script></body></html>";
                    jsWrapper.webView.LoadDataWithBaseURL(null, html, "text/html", null, null);
                }
                else
                {
                    jsWrapper.webView.LoadUrl("");
                    jsWrapper.webView.EvaluateJavascript(js, jsWrapper.jsResultCallback);
                }

                // The callback is stored on the wrapper, not passed to either path, so both the
                // interface and the value callback read it from there.
                jsWrapper.resultCallback = callback;
                jsWrappers = jsWrappers ?? new List<JsWrapper>();
                jsWrappers.Add(jsWrapper);
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Draws the WebView at its measured size into a bitmap and inserts it into the media
        /// store. It returns the parsed content URI, or null when path fails IsValid. A zero
        /// measured size makes CreateBitmap throw; that lands in the catch block, which reports
        /// path, width and height.
        /// </summary>
        public global::Android.Net.Uri UriSnapshot(WebView webview)
        {
            string path = string.Empty;
            int width = webview.MeasuredWidth;
            int height = webview.MeasuredHeight;

            global::Android.Content.ContentResolver cr = webview.Context.ContentResolver;
            try
            {

                // RGB565 uses two bytes per pixel and has no alpha channel, so a 1080×1920 view
                // needs about 4 MB.
                using (Bitmap screenshot = Bitmap.CreateBitmap(width, height, Bitmap.Config.Rgb565))
                {
                    using (var c = new Canvas(screenshot))
                    {
                        webview.Draw(c);

                        var k = global::Android.OS.Environment.ExternalStorageDirectory;
                        if (k != null)
                        {
                            // The DCIM/Camera folder under external storage is created if missing
                            // before the image is inserted.
                            var f = new Java.IO.File(k, "DCIM/Camera");
                            if (f != null && !f.Exists())
                            {
                                f.Mkdirs();
                            }
                        }

                        path = MediaStore.Images.Media.InsertImage(cr, screenshot, "Sample Co Field Representitive", null);
                    }


                }
            }
            catch (Exception exception)
            {
                var snapshotException = new UriSnapshotException(exception);
                var eventData = new Dictionary<string, string>();
                eventData.Add("path", path);
                eventData.Add("width", width.ToString());
                eventData.Add("height", height.ToString());
                TrackingHelper.TrackHandledException(snapshotException, eventData);
            }
            if (!path.IsValid()) return null;
            return global::Android.Net.Uri.Parse(path);
        }
        /// <summary>
        /// Always throws; results can only be obtained asynchronously through EvaluateCallback.
        /// </summary>
        public List<string> Evaluate(string globals, string logic) { throw new NotImplementedException("Use EvaluateCallback implementation instead"); }
        /// <summary>
        /// Same as the five-argument overload with excludeEmpty true and ',' as the delimiter.
        /// globals and logic are joined with no separator.
        /// </summary>
        public void EvaluateCallback(string globals, string logic, Action<List<string>> callback)
        {
            try
            {
                JsWrapper jsWrapper = new JsWrapper();
                jsWrapper.jsListResult = new JavaScriptListResult {callback = callback, wrapper = jsWrapper, excludeEmpty = true, delim = ','};
                jsWrapper.webView = new WebView(MainActivity.CONTEXT);
                jsWrapper.webView.Settings.JavaScriptEnabled = true;
                if ((int)Build.VERSION.SdkInt < 19)
                {
                    jsWrapper.jsListInterface = new JsListInterface(MainActivity.CONTEXT) { callback = callback, excludeEmpty = true, delim = ',', wrapper = jsWrapper };
                    jsWrapper.webView.AddJavascriptInterface(jsWrapper.jsListInterface, "CSharp");
                    string html = "<html><body><script>CSharp.onListResult((function(){" + globals + logic + "}).call(this));</script></body></html>";
                    jsWrapper.webView.LoadDataWithBaseURL(null, html, "text/html", null, null);
                }
                else
                {
                    jsWrapper.webView.LoadUrl("");
                    jsWrapper.webView.EvaluateJavascript(globals + logic, jsWrapper.jsListResult);
                }
                jsWrappers = jsWrappers ?? new List<JsWrapper>();
                jsWrappers.Add(jsWrapper);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// A throwaway WebView is enough because the WebView cache is shared across the
        /// application. Failures are ignored.
        /// </summary>
        public void ClearWebCache(bool clearDiskCache)
        {
            try
            {
                using (var wv = new WebView(MainActivity.CONTEXT))
                {
                    wv.ClearCache(clearDiskCache);
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Like the shorter overload, but the caller chooses whether empty items are dropped and
        /// which delimiter splits the result. The same settings go to both the interface and the
        /// value callback, so either path parses the result the same way.
        /// </summary>
        public void EvaluateCallback(string globals, string logic, Action<List<string>> callback, bool excludeEmpty, char delimeter)
        {
            try
            {
                JsWrapper jsWrapper = new JsWrapper();
                jsWrapper.jsListResult = new JavaScriptListResult {callback = callback, wrapper = jsWrapper, excludeEmpty = excludeEmpty, delim = delimeter};
                jsWrapper.webView = new WebView(MainActivity.CONTEXT);
                jsWrapper.webView.Settings.JavaScriptEnabled = true;
                if ((int)Build.VERSION.SdkInt < 19)
                {
                    jsWrapper.jsListInterface = new JsListInterface(MainActivity.CONTEXT) { callback = callback, excludeEmpty = excludeEmpty, delim = delimeter, wrapper = jsWrapper };
                    jsWrapper.webView.AddJavascriptInterface(jsWrapper.jsListInterface, "CSharp");
                    string html = "<html><body><script>CSharp.onListResult((function(){" + globals + logic + "}).call(this));</script></body></html>";
                    jsWrapper.webView.LoadDataWithBaseURL(null, html, "text/html", null, null);
                }
                else
                {
                    jsWrapper.webView.LoadUrl("");
                    jsWrapper.webView.EvaluateJavascript(globals + logic, jsWrapper.jsListResult);
                }
                jsWrappers = jsWrappers ?? new List<JsWrapper>();
                jsWrappers.Add(jsWrapper);
            }
            catch (Exception ex) { }
        }

        private class UriSnapshotException : Exception
        {
            public UriSnapshotException(Exception inner)
                : base("Couldn't take uri snapshot of webview.", inner)
            { }
        }
    }

    /// <summary>
    /// Holds every object for one evaluation so that a single entry in jsWrappers keeps all of them
    /// alive together.
    /// </summary>
    public class JsWrapper
    {
        public string js_result;
        public Action<string> resultCallback;
        public JavaScriptResult jsResultCallback;
        public JavaScriptListResult jsListResult;
        public JsInterface jsInterface;
        public JsListInterface jsListInterface;
        public WebView webView;
    }

    public class JavaScriptResult : Java.Lang.Object, IValueCallback
    {
        public JsWrapper wrapper;

        /// <summary>
        /// Cleans the raw string with CleanForJS, logs it as a tracking event with the SDK version,
        /// passes it to resultCallback, and then drops the wrapper from the shared list. Errors
        /// during removal are ignored.
        /// </summary>
        public void OnReceiveValue(Java.Lang.Object result)
        {
            string str = (string)result;
            str = Utilities.CleanForJS(str);
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("result", str);
            properties.Add("method", "callback");
            properties.Add("android version", Build.VERSION.SdkInt.ToString());
            TrackingHelper.TrackEvent("js result", properties);
            if (wrapper != null)
            {
                wrapper.resultCallback?.Invoke(str);

                try
                {
                    if (WwwHelper_Android.jsWrappers != null)
                    {
                        WwwHelper_Android.jsWrappers.Remove(wrapper);
                    }
                }
                catch { } //dont really care
            }
        }
    }

    public class JavaScriptListResult : Java.Lang.Object, IValueCallback
    {
        public JsWrapper wrapper;
        public Action<List<string>> callback { get; set; }
        public List<string> result { get; set; }
        public bool excludeEmpty { get; set; } = true;
        public char delim { get; set; } = ',';

        /// <summary>
        /// The result is always a list: a null input becomes an empty string, and a parsing failure
        /// or null result becomes an empty list. The callback therefore never gets null, and the
        /// wrapper is removed afterwards.
        /// </summary>
        public void OnReceiveValue(Java.Lang.Object result)
        {
            this.result = null;

            try
            {
                string jsonResult = result == null ? "" : result.ToString();
                this.result = Utilities.CleanForJsArray(jsonResult, excludeEmpty, delim);
            }
            catch (Exception ex)
            {
            }

            if (this.result == null) this.result = new List<string>();

            if (callback != null) callback(this.result);
            try
            {
                if (wrapper != null && WwwHelper_Android.jsWrappers != null) WwwHelper_Android.jsWrappers.Remove(wrapper);
            }
            catch
            { } //dont really care
        }
    }

    public class JsInterface : Java.Lang.Object, Java.Lang.IRunnable
    {
        private Context context;
        private JsWrapper jsWrapper;

        public JsInterface(Context context, JsWrapper jsWrapper)
        {
            this.context = context;
            this.jsWrapper = jsWrapper;
        }

        /// <summary>
        /// Both attributes are needed for the page script to call this method as CSharp.onResult.
        /// </summary>
        [JavascriptInterface]
        [Java.Interop.Export("onResult")]
        public void onResult(Java.Lang.String result)
        {
            if (jsWrapper?.resultCallback != null)
            {
                // The callback runs on the thread the WebView uses for interface calls, not on the
                // UI thread. Only the list removal is posted to the main thread.
                jsWrapper?.resultCallback(result?.ToString());
            }
            if (jsWrapper != null) Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { try { WwwHelper_Android.jsWrappers?.Remove(jsWrapper); } catch { } });
        }

        public void Run()
        {
        }
    }

    public class JsListInterface : Java.Lang.Object, Java.Lang.IRunnable
    {
        private Context context;
        public JsWrapper wrapper { get; set; }
        public Action<List<string>> callback { get; set; }
        public List<string> result { get; set; }
        public bool excludeEmpty { get; set; } = true;
        public char delim { get; set; } = ',';

        public JsListInterface(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Exposed to page scripts as CSharp.onListResult.
        /// </summary>
        [JavascriptInterface]
        [Java.Interop.Export("onListResult")]
        public void onListResult(Java.Lang.Object result)
        {
            this.result = null;

            try
            {
                string jsonResult = result == null ? "" : result.ToString();
                // Parses with the excludeEmpty and delim values set by EvaluateCallback; a failure
                // leaves result null, and the next line turns that into an empty list.
                this.result = Utilities.CleanForJsArray(jsonResult, excludeEmpty, delim);
            }
            catch (Exception ex) { }

            if (this.result == null) this.result = new List<string>();
            // Unlike JsInterface, the callback is posted to the main thread. The removal is queued
            // after it, so the wrapper stays listed until the callback has been dispatched.
            if (callback != null) Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { callback(this.result); return; });
            if (wrapper != null) Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { try { WwwHelper_Android.jsWrappers?.Remove(wrapper); } catch { } });
        }
        public void Run()
        {
        }
    }
}
