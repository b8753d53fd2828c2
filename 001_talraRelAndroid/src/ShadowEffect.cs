/*
 * Xamarin.Forms platform effect, exported as "iSurvey.ShadowEffect", that gives an element's
 * Android container elevation 4 and translation Z 2. When the native control has a context, the
 * container also gets the shadow drawable as its background. Errors go to the console and do not
 * fail the attach. OnDetached leaves these changes in place.
 */
using System;
using Android.Graphics.Drawables;
using Xamarin.Forms.Platform.Android;
using Android.Support.V4.Content;
using Android.Support.V4.View;

[assembly: Xamarin.Forms.ResolutionGroupName("iSurvey")]
[assembly: Xamarin.Forms.ExportEffect(typeof(talraRel.Android.ShadowEffect), "ShadowEffect")]

namespace talraRel.Android
{
	public class ShadowEffect : PlatformEffect
	{
		protected override void OnAttached()
		{
			try
			{
				ViewCompat.SetElevation(Container, 4f);
				ViewCompat.SetTranslationZ(Container, 2f);

				if (Control != null && Control.Context != null)
				{
					Drawable d = ContextCompat.GetDrawable (Control.Context, Resource.Drawable.shadow);

					Container.SetBackground(d);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine ("Cannot set property on attached control. Error: {0}", ex.Message);
			}
		}

		protected override void OnDetached ()
		{

		}
	}
}
