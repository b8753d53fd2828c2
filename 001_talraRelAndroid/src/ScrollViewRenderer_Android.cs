/*
 * Registers a renderer for every Xamarin.Forms ScrollView that adds nothing to the stock
 * ScrollViewRenderer beyond its two constructors.
 */
using System;
using Android.Content;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ScrollView), typeof(talraRel.Android.ScrollViewRenderer_Android))]
namespace talraRel.Android
{
	public class ScrollViewRenderer_Android : ScrollViewRenderer
	{
		#region Constructors

		public ScrollViewRenderer_Android(Context context) : base(context)
		{
		}

		public ScrollViewRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		#endregion
	}
}
