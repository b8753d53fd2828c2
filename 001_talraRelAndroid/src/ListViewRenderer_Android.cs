/*
 * Renders CustomListView and turns off long-press on the native list when DisableLongClick is set.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomListView), typeof(talraRel.Android.ListViewRenderer_Android))]
namespace talraRel.Android
{
	public class ListViewRenderer_Android : Xamarin.Forms.Platform.Android.ListViewRenderer
	{
		/// <summary>
		/// Set once a CustomListView has been handled, so later element changes on this renderer
		/// leave LongClickable unchanged.
		/// </summary>
		private bool isSet;

		public ListViewRenderer_Android(Context context) : base(context)
		{
		}

		public ListViewRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ListView> e)
		{
			base.OnElementChanged(e);

			if (Control is null
			    || isSet) return;

			if (Element is CustomListView View)
			{
				if (View.DisableLongClick)
				{
					Control.LongClickable = false;
				}

				isSet = true;
			}
		}
	}
}
