/*
 * Renders every MasterDetailPage and forces both measure specs to EXACTLY before measuring.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.MasterDetailPage), typeof(talraRel.Android.MasterDetailRenderer_Android))]
namespace talraRel.Android
{
	public class MasterDetailRenderer_Android : MasterDetailPageRenderer
	{
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// Keeps the size the parent offers but drops its mode, so an AT_MOST width of 1080
			// becomes an exact 1080 and the page fills all the space it is given.
			widthMeasureSpec = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpecMode.Exactly);
			heightMeasureSpec =
				MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec), MeasureSpecMode.Exactly);

			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}

		#region Constructors

		public MasterDetailRenderer_Android(Context context) : base(context)
		{
		}

		public MasterDetailRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		#endregion
	}
}
