// Stands in for Android.Util: the log buffer (what logcat shows), SparseArray, DisplayMetrics and attribute sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Util
{
	public static class Log
	{
		static readonly List<string> lines = new List<string>();
		internal static string[] Lines { get { lock (lines) return lines.ToArray(); } }

		static int Write(char level, string tag, string msg)
		{
			lock (lines) lines.Add($"{DateTime.Now:MM-dd HH:mm:ss.fff} {level} {tag}: {msg}");
			return msg?.Length ?? 0;
		}

		public static int Debug(string tag, string msg) => Write('D', tag, msg);
		public static int Info(string tag, string msg) => Write('I', tag, msg);
		public static int Warn(string tag, string msg) => Write('W', tag, msg);
		public static int Error(string tag, string msg) => Write('E', tag, msg);
	}

	// Values keyed by int, in key order.
	public class SparseArray : Java.Lang.Object
	{
		readonly SortedList<int, Java.Lang.Object> items = new SortedList<int, Java.Lang.Object>();
		public SparseArray() { }
		public SparseArray(int initialCapacity) { }
		public int Size() => items.Count;
		public Java.Lang.Object ValueAt(int index) => items.Values[index];
		public int KeyAt(int index) => items.Keys[index];
		public Java.Lang.Object Get(int key) => items.TryGetValue(key, out var v) ? v : null;
		public void Put(int key, Java.Lang.Object value) => items[key] = value;
		public void Append(int key, Java.Lang.Object value) => items[key] = value;
	}

	public sealed class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// A new DisplayMetrics here already reports a density of 2 and 1080 by 1920 pixels,
		/// whereas Android's constructor leaves these at zero until they are filled from a display.
		/// </summary>
		public float Density { get; set; } = 2f;
		public int WidthPixels { get; set; } = 1080;
		public int HeightPixels { get; set; } = 1920;
	}

	// The attributes a layout element gave (android:..., app:...), by local name.
	public interface IAttributeSet : Android.Runtime.IJavaObject
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}
}
