/*
 * Web views in which OpenExternalWebView sends some navigations to the system instead of loading
 * them inline. A URL goes out only if it parses, has no openinternal=true in its query, and either
 * ShouldOpenExternal is set or the query has openexternal=true. The inline load is then cancelled
 * once the first page has loaded, or at any time on Android.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
	public class DocumentWebView : WebView
	{
		public DocumentWebView()
		{
		}
	}

	public class StandardWebView : OpenExternalWebView
	{
		public StandardWebView()
		{

		}
	}

	public class OpenExternalWebView : WebView
	{
		public bool InitialLoadFinished { get; set; }
		public bool ShouldOpenExternal { get; set; }

		public OpenExternalWebView()
		{
			Navigated += (sender, e) =>
			{
				InitialLoadFinished = true;
			};

			Navigating += (s, e) =>
			{
				try
				{
					if (!Utilities.IsValid(e.Url)) return;
					var tempurl = e.Url;

					// In mailto links an encoded at sign is decoded before the URI is built and
					// opened.
					if (tempurl.Contains("mailto:") && tempurl.Contains("%40") && !tempurl.Contains("@")) tempurl = tempurl.Replace("%40", "@");

					var newUri = new Uri(tempurl);

					if (newUri.Query.ToLower().Contains("openinternal=true")) return;
					if (!(ShouldOpenExternal || newUri.Query.ToLower().Contains("openexternal=true"))) return;

					if (InitialLoadFinished || App.IsAndroid)
					{
						try
						{
							Device.OpenUri(newUri);
						}
						catch (Exception)
						{
						}
						e.Cancel = true;
					}
				}
				catch (FormatException ex)
				{
					TrackingHelper.TrackHandledException(ex, new Dictionary<string, string>() { { "uri_path", e?.Url } }, TrackingHelper.ExceptionSeverity.WARNING);
				}
			};
		}
	}
}
