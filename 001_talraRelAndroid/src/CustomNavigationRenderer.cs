/*
 * Renders every Xamarin.Forms NavigationPage with the stock renderer, but each time the element
 * changes it replaces the activity's action bar icon with a transparent drawable, hiding the app
 * icon.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.NavigationPage), typeof(talraRel.Android.CustomNavigationRenderer))]
namespace talraRel.Android
{
	public class CustomNavigationRenderer : NavigationPageRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
		{
			base.OnElementChanged(e);
			RemoveAppIconFromActionBar();
		}

		private void RemoveAppIconFromActionBar()
		{
			if (Context != null
			    && Context is Activity)
			{
				var ctx = Context as Activity;
				var actionBar = ctx?.ActionBar;

				actionBar?.SetIcon(new ColorDrawable(Color.Transparent.ToAndroid()));
			}
		}

		#region Constructors

		public CustomNavigationRenderer(Context context) : base(context)
		{
		}

		public CustomNavigationRenderer(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Skips the base detach handling whenever no element is attached to this renderer.
		/// </summary>
		protected override void OnDetachedFromWindow()
		{
			if (Element is null)
			{
				return;
			}

			base.OnDetachedFromWindow();
		}
	}
}
