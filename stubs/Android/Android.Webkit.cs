// Stands in for Android.Webkit and Android.Print: a WebView whose pages' scripts run in Jint (EvaluateJavascript, JavaScript interfaces), drawn as text; print jobs written as PDF files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Jint;
using Jint.Native;
using Jint.Runtime.Interop;
using SkiaSharp;

namespace Android.Webkit
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute { }

	public interface IValueCallback : IJavaObject
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	public sealed class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual void OnPageFinished(WebView view, string url) { }
	}

	public class WebView : ViewGroup
	{
		static readonly HttpClient http = new HttpClient();
		readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
		WebViewClient client = new WebViewClient();
		Engine engine;
		string html = "";
		int loads;

		public WebView(Context context) : base(context) { }
		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		// 100 once the page has loaded.
		public int Progress { get; private set; }
		// The page's height in CSS pixels: its text wrapped at the view's width.
		public int ContentHeight => Progress < 100 ? 0 : Math.Max(1, TextLines(Math.Max(Width, 360)).Count * 20 + 16);
		// The page's visible text.
		public string Text => HtmlText(html);

		public event EventHandler<PictureEventArgs> Picture;
		public event EventHandler<DownloadEventArgs> Download;

		public void SetWebViewClient(WebViewClient client) => this.client = client ?? new WebViewClient();

		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
		{
			interfaces[interfaceName] = obj;
			if (engine != null) lock (engine) Bind(engine, interfaceName, obj);
		}

		/// <summary>
		/// Does nothing here, while Android clears the WebView's resource cache.
		/// </summary>
		public void ClearCache(bool includeDiskFiles) { }

		public void LoadUrl(string url)
		{
			Url = url;
			var n = ++loads;
			Progress = 0;
			if (string.IsNullOrEmpty(url) || url == "about:blank") { Show(n, url, ""); return; }
			if (client.ShouldOverrideUrlLoading(this, url)) return;
			if (url.StartsWith("file://"))
			{
				var path = url.Substring(7);
				if (path.StartsWith("/android_asset/")) path = System.IO.Path.Combine(Android.Host.AssetsDir, path.Substring(15));
				Show(n, url, File.Exists(path) ? File.ReadAllText(path) : "");
				return;
			}
			if (url.StartsWith("javascript:")) { EvaluateJavascript(url.Substring(11), null); return; }
			// A failed request leaves an empty page that still finishes, with no error callback,
			// unlike Android, which reports onReceivedError.
			http.GetStringAsync(url).ContinueWith(t => Looper.MainLooper.Post(() => Show(n, url, t.IsCompletedSuccessfully ? t.Result : ""), 0));
		}

		public void LoadData(string data, string mimeType, string encoding) => LoadDataWithBaseURL(null, data, mimeType, encoding, null);

		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
		{
			var n = ++loads;
			Url = baseUrl ?? "about:blank";
			Progress = 0;
			Show(n, Url, data ?? "");
		}

		// A new document: a fresh script engine with the interfaces bound, then the page's inline scripts
		// in order; the page is finished (OnPageFinished, new picture) on the main loop after that.
		void Show(int load, string url, string page)
		{
			if (load != loads) return;
			html = page;
			engine = NewEngine();
			// Scripts with a src attribute are skipped, while Android fetches and runs them.
			if (Settings.JavaScriptEnabled)
				foreach (Match m in Regex.Matches(page, @"<script(?![^>]*\bsrc=)[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
					Run(m.Groups[1].Value);
			Looper.MainLooper.Post(() =>
			{
				if (load != loads) return;
				Progress = 100;
				client.OnPageFinished(this, url);
				Picture?.Invoke(this, new PictureEventArgs(new Android.Graphics.Picture()));
				RequestLayout();
			}, 0);
		}

		Engine NewEngine()
		{
			var e = new Engine(o => o.LimitRecursion(1000));
			// Pages see only these globals and no DOM such as Android provides: document holds
			// just an empty title, and console output is dropped.
			e.Execute("var window = this; var document = { title: '' }; var console = { log: function(){}, error: function(){}, warn: function(){} };");
			foreach (var kv in interfaces) Bind(e, kv.Key, kv.Value);
			return e;
		}

		// Only the methods marked [JavascriptInterface] are reachable from the page, by their [Export] name if any.
		static void Bind(Engine e, string name, Java.Lang.Object obj)
		{
			var target = new Jint.Native.JsObject(e);
			foreach (var m in obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null))
			{
				var jsName = m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? m.Name;
				var method = m;
				target.Set(jsName, new ClrFunction(e, jsName, (self, args) =>
				{
					var ps = method.GetParameters();
					var call = new object[ps.Length];
					for (int i = 0; i < ps.Length; i++) call[i] = FromJs(i < args.Length ? args[i] : JsValue.Undefined, ps[i].ParameterType);
					var result = method.Invoke(obj, call);
					return result == null ? JsValue.Undefined : JsValue.FromObject(e, Java.Lang.Object.Unbox(result));
				}));
			}
			e.SetValue(name, target);
		}

		static object FromJs(JsValue v, Type type)
		{
			if (v.IsNull() || v.IsUndefined()) return type.IsValueType ? Activator.CreateInstance(type) : null;
			var text = v.IsString() ? v.AsString() : v.ToString();
			if (type == typeof(string)) return text;
			if (type == typeof(Java.Lang.String) || type == typeof(Java.Lang.Object) && v.IsString()) return new Java.Lang.String(text);
			if (type == typeof(Java.Lang.Object)) return Java.Lang.Object.Box(v.ToObject());
			return Convert.ChangeType(v.ToObject(), type, System.Globalization.CultureInfo.InvariantCulture);
		}

		JsValue Run(string script)
		{
			try { lock (engine) return engine.Evaluate(script); }
			catch (System.Exception e)
			{
				Log.Error("chromium", "Uncaught " + e.Message);
				return JsValue.Undefined;
			}
		}

		// Runs the script in the current page and hands its value, as JSON ("null" when it has none or fails), to the callback on the main loop.
		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			engine ??= NewEngine();
			var e = engine;
			Looper.MainLooper.Post(() =>
			{
				string json;
				if (!Settings.JavaScriptEnabled) json = "null";
				else
				{
					var value = Run(script);
					lock (e)
						json = value.IsUndefined() || value is Jint.Native.Function.Function ? "null"
							: e.Invoke(e.GetValue("JSON").AsObject().Get("stringify"), value) is JsValue s && s.IsString() ? s.AsString() : "null";
				}
				resultCallback?.OnReceiveValue(new Java.Lang.String(json));
			}, 0);
		}

		public PrintDocumentAdapter CreatePrintDocumentAdapter() => CreatePrintDocumentAdapter("Document");
		public PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) => new WebPrintAdapter(this, documentName);

		// Draws the page's text, wrapped at the view's width, black on white.
		public override void Draw(Canvas canvas)
		{
			// No HTML layout, images or styles are rendered as they are in Android, only the
			// extracted text in 16-pixel lines spaced 20 apart from y=24.
			canvas.DrawColor(Android.Graphics.Color.White);
			var paint = new Paint { TextSize = 16, AntiAlias = true };
			float y = 24;
			foreach (var line in TextLines(Math.Max(Width, 360))) { canvas.DrawText(line, 8, y, paint); y += 20; }
		}

		List<string> TextLines(int width)
		{
			var lines = new List<string>();
			using var font = new SKFont(SKTypeface.Default, 16);
			foreach (var para in Text.Split('\n'))
			{
				var rest = para;
				do
				{
					var n = Math.Max(1, (int)font.BreakText(rest, Math.Max(1, width - 16)));
					if (n < rest.Length && rest.LastIndexOf(' ', n - 1, n) is int sp && sp > 0) n = sp + 1;
					lines.Add(rest.Substring(0, Math.Min(n, rest.Length)).TrimEnd());
					rest = rest.Length > n ? rest.Substring(n) : "";
				} while (rest.Length > 0);
			}
			return lines;
		}

		static string HtmlText(string html)
		{
			var s = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"<(br|/p|/div|/h\d|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, "<[^>]+>", "");
			s = System.Net.WebUtility.HtmlDecode(s);
			return string.Join("\n", s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));
		}

		public override string Describe() => base.Describe() + (Text.Length > 0 ? ": " + Text.Replace("\n", " | ") : "");

		public class PictureEventArgs : EventArgs
		{
			public PictureEventArgs(Android.Graphics.Picture picture) { Picture = picture; }
			public Android.Graphics.Picture Picture { get; }
		}

		public class DownloadEventArgs : EventArgs
		{
			public string Url { get; set; }
		}

		// Prints the page as PDF pages of its text.
		sealed class WebPrintAdapter : PrintDocumentAdapter
		{
			readonly WebView view;
			readonly string name;
			public WebPrintAdapter(WebView view, string name) { this.view = view; this.name = name; }

			public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras) =>
				callback.OnLayoutFinished(new PrintDocumentInfo.Builder(name).SetContentType(PrintContentType.Document).SetPageCount(1).Build(), true);

			public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
			{
				var doc = new Android.Graphics.Pdf.PdfDocument();
				var page = doc.StartPage(new Android.Graphics.Pdf.PdfDocument.PageInfo.Builder(612, 792, 1).Create());
				view.Draw(page.Canvas);
				doc.FinishPage(page);
				using (var f = File.Create(destination.Path)) doc.WriteTo(f);
				doc.Close();
				callback.OnWriteFinished(new[] { PageRange.AllPages });
			}
		}
	}
}

namespace Android.Print
{
	public sealed class PrintAttributes : Java.Lang.Object
	{
		public sealed class Builder : Java.Lang.Object
		{
			public PrintAttributes Build() => new PrintAttributes();
		}
	}

	public enum PrintContentType { Document = 0, Photo = 1, Unknown = -1 }

	public sealed class PrintDocumentInfo : Java.Lang.Object
	{
		PrintDocumentInfo() { }
		public string Name { get; private set; }
		public PrintContentType ContentType { get; private set; }
		public int PageCount { get; private set; } = -1;

		public sealed class Builder : Java.Lang.Object
		{
			readonly PrintDocumentInfo info = new PrintDocumentInfo();
			public Builder(string name) { info.Name = name; }
			public Builder SetContentType(PrintContentType type) { info.ContentType = type; return this; }
			public Builder SetPageCount(int pageCount) { info.PageCount = pageCount; return this; }
			public PrintDocumentInfo Build() => info;
		}
	}

	public sealed class PageRange : Java.Lang.Object
	{
		public PageRange(int start, int end) { Start = start; End = end; }
		public int Start { get; }
		public int End { get; }
		public static readonly PageRange AllPages = new PageRange(0, int.MaxValue);
	}

	public abstract class PrintDocumentAdapter : Java.Lang.Object
	{
		public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);
		public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback);

		public class LayoutResultCallback : Java.Lang.Object
		{
			internal Action<PrintDocumentInfo> finished;
			internal Action<string> failed;
			public void OnLayoutFinished(PrintDocumentInfo info, bool changed) => finished?.Invoke(info);
			public void OnLayoutCancelled() => failed?.Invoke("cancelled");
			public void OnLayoutFailed(string error) => failed?.Invoke(error);
		}

		public class WriteResultCallback : Java.Lang.Object
		{
			internal Action<PageRange[]> finished;
			internal Action<string> failed;
			public void OnWriteFinished(PageRange[] pages) => finished?.Invoke(pages);
			public void OnWriteFailed(string error) => failed?.Invoke(error);
			public void OnWriteCancelled() => failed?.Invoke("cancelled");
		}
	}

	// The system's print dialog: lays out and writes the document to print/<job>.pdf in the data folder; the host sees the file.
	public sealed class PrintManager : Java.Lang.Object
	{
		public static List<string> Printed { get; } = new List<string>();

		public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
		{
			var job = new PrintJob(printJobName);
			var file = System.IO.Path.Combine(Host.Dir("print"), string.Concat(printJobName.Split(System.IO.Path.GetInvalidFileNameChars())) + ".pdf");
			Looper.MainLooper.Post(() =>
			{
				var layout = new PrintDocumentAdapter.LayoutResultCallback
				{
					finished = info =>
					{
						var write = new PrintDocumentAdapter.WriteResultCallback
						{
							finished = pages => { lock (Printed) Printed.Add(file); Host.Record("printed " + printJobName + " -> " + file); },
							failed = error => Host.Record("print " + printJobName + " failed: " + error),
						};
						documentAdapter.OnWrite(new[] { PageRange.AllPages }, new ParcelFileDescriptor(file), new CancellationSignal(), write);
					},
					failed = error => Host.Record("print " + printJobName + " failed: " + error),
				};
				documentAdapter.OnLayout(null, attributes, new CancellationSignal(), layout, null);
			}, 0);
			return job;
		}
	}

	public sealed class PrintJob : Java.Lang.Object
	{
		internal PrintJob(string name) { Name = name; }
		public string Name { get; }
	}
}

namespace Android.Print.Pdf
{
	public class PrintedPdfDocument : Android.Graphics.Pdf.PdfDocument
	{
		/// <summary>
		/// The context and attributes are ignored, while Android sizes the pages from the
		/// attributes' media size and margins.
		/// </summary>
		public PrintedPdfDocument(Context context, PrintAttributes attributes) { }
	}
}
