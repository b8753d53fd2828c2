/*
 * Renders every TabbedPage without tab icons and, on the first element change with a context,
 * paints the action bar's stacked and split backgrounds in the app's primaryColor.
 */
using System;
using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Content;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.TabbedPage), typeof(talraRel.Android.TabbedPageRenderer_Android))]
namespace talraRel.Android
{
	using global::Android.Graphics;
	using global::Android.Graphics.Drawables;
	using global::Android.Runtime;
	using global::Android.Support.Design.Widget;
	using global::Android.Support.V4.Content;

	public class TabbedPageRenderer_Android : TabbedPageRenderer
	{
		/// <summary>
		/// Ensures the colouring runs once per renderer instance.
		/// </summary>
		private bool isSet;
		
		public TabbedPageRenderer_Android(Context context) : base(context)
		{
		}

		public TabbedPageRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		/// <summary>
		/// Left empty so that no tab receives an icon.
		/// </summary>
		protected override void SetTabIcon(TabLayout.Tab tab, FileImageSource icon)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
		{
			base.OnElementChanged(e);

			if (isSet
			    || Context is null)
			{
				return;
			}

			isSet = true;

			if (Context is global::Android.App.Activity activity)
			{
				var actionBar = activity.ActionBar;

				if (!(actionBar is null))
				{
					// GetColor returns a packed ARGB int, wrapped into an Android Color for the
					// two drawables.
					var colorValue = ContextCompat.GetColor(Context, Resource.Color.primaryColor);
					var color = new global::Android.Graphics.Color(colorValue);

					if (actionBar != null)
					{
						actionBar.SetStackedBackgroundDrawable(new ColorDrawable(color));
						actionBar.SetSplitBackgroundDrawable(new ColorDrawable(color));
					}
				}
			}
		}
	}
}
