// Stands in for Android.Net: Uri (parsed as Android parses it) and the connectivity state a host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Runtime;

namespace Android.Net
{
	public class Uri : Java.Lang.Object, IParcelable
	{
		readonly string text;
		Uri(string text) { this.text = text ?? ""; Split(); }

		public static readonly Uri Empty = new Uri("");
		/// <summary>
		/// A null string gives an empty Uri here, unlike Android's Uri.parse, which throws a
		/// NullPointerException.
		/// </summary>
		public static Uri Parse(string uriString) => new Uri(uriString);
		/// <summary>
		/// Null gives an empty string here, unlike Android, which returns null.
		/// System.Uri.EscapeDataString also escapes ! ' ( ) *, which Android's encode leaves as
		/// they are.
		/// </summary>
		public static string Encode(string s) => System.Uri.EscapeDataString(s ?? "");
		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
		public static Uri FromParts(string scheme, string ssp, string fragment) =>
			new Uri(scheme + ":" + System.Uri.EscapeDataString(ssp ?? "").Replace("%2F", "/").Replace("%40", "@") + (fragment != null ? "#" + System.Uri.EscapeDataString(fragment) : ""));

		public string Scheme { get; private set; }
		public string SchemeSpecificPart { get; private set; }
		public string Authority { get; private set; }
		public string Host { get; private set; }
		public string Path { get; private set; }
		public string Query { get; private set; }
		public string Fragment { get; private set; }
		public IList<string> PathSegments => (Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();
		public string LastPathSegment => PathSegments.LastOrDefault();
		public bool IsAbsolute => Scheme != null;

		void Split()
		{
			var s = text;
			var hash = s.IndexOf('#');
			if (hash >= 0) { Fragment = System.Uri.UnescapeDataString(s.Substring(hash + 1)); s = s.Substring(0, hash); }
			var colon = s.IndexOf(':');
			var slash = s.IndexOf('/');
			if (colon > 0 && (slash < 0 || colon < slash)) { Scheme = s.Substring(0, colon); s = s.Substring(colon + 1); }
			SchemeSpecificPart = System.Uri.UnescapeDataString(s);
			var q = s.IndexOf('?');
			if (q >= 0) { Query = System.Uri.UnescapeDataString(s.Substring(q + 1)); s = s.Substring(0, q); }
			if (s.StartsWith("//"))
			{
				s = s.Substring(2);
				var end = s.IndexOf('/');
				Authority = System.Uri.UnescapeDataString(end < 0 ? s : s.Substring(0, end));
				s = end < 0 ? "" : s.Substring(end);
				var host = Authority;
				var at = host.LastIndexOf('@');
				if (at >= 0) host = host.Substring(at + 1);
				var port = host.LastIndexOf(':');
				Host = port >= 0 && !host.EndsWith("]") ? host.Substring(0, port) : host;
				Path = System.Uri.UnescapeDataString(s);
			}
			else if (Scheme == null || s.StartsWith("/")) Path = System.Uri.UnescapeDataString(s);
		}

		public string GetQueryParameter(string key)
		{
			var raw = text.Split('#')[0];
			var q = raw.IndexOf('?');
			if (q < 0) return null;
			foreach (var pair in raw.Substring(q + 1).Split('&'))
			{
				var kv = pair.Split('=', 2);
				if (System.Uri.UnescapeDataString(kv[0]) == key) return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			}
			return null;
		}

		public Builder BuildUpon() => new Builder(text);

		public override string ToString() => text;
		public override bool Equals(object obj) => obj is Uri u && u.text == text;
		public override int GetHashCode() => text.GetHashCode();

		public int DescribeContents() => 0;
		public void WriteToParcel(Parcel dest, [GeneratedEnum] ParcelableWriteFlags flags) => dest.WriteString(text);
		[Java.Interop.ExportField("CREATOR")]
		public static IParcelableCreator GetCreator() => creator;
		static readonly IParcelableCreator creator = new UriCreator();
		sealed class UriCreator : Java.Lang.Object, IParcelableCreator
		{
			public Java.Lang.Object CreateFromParcel(Parcel source) => Parse(source.ReadString());
			public Java.Lang.Object[] NewArray(int size) => new Uri[size];
		}

		public sealed class Builder : Java.Lang.Object
		{
			string head, query, fragment;
			internal Builder(string text)
			{
				var hash = text.IndexOf('#');
				if (hash >= 0) { fragment = text.Substring(hash); text = text.Substring(0, hash); }
				var q = text.IndexOf('?');
				head = q < 0 ? text : text.Substring(0, q);
				query = q < 0 ? null : text.Substring(q + 1);
			}

			public Builder AppendPath(string segment) { head = head.TrimEnd('/') + "/" + System.Uri.EscapeDataString(segment); return this; }

			public Builder AppendQueryParameter(string key, string value)
			{
				var pair = System.Uri.EscapeDataString(key) + "=" + System.Uri.EscapeDataString(value ?? "");
				query = query == null ? pair : query + "&" + pair;
				return this;
			}

			public Uri Build() => new Uri(head + (query != null ? "?" + query : "") + fragment);
		}
	}

	public enum ConnectivityType { Mobile = 0, Wifi = 1 }

	public sealed class NetworkInfo : Java.Lang.Object
	{
		internal NetworkInfo(ConnectivityType type) { Type = type; }
		public ConnectivityType Type { get; }
		/// <summary>
		/// Always true here, while on Android it reports whether the network is actually connected.
		/// </summary>
		public bool IsConnected => true;
	}

	// The network the device is on: Host.Network (Wi-Fi unless a host says otherwise).
	public sealed class ConnectivityManager : Java.Lang.Object
	{
		public NetworkInfo ActiveNetworkInfo => Android.Host.Network is ConnectivityType t ? new NetworkInfo(t) : null;
	}
}
