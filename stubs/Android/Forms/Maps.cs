// Stand-in for Xamarin.Forms.Maps' Android part (Xamarin.FormsMaps.Init, Xamarin.Forms.Maps.Android.MapRenderer): the map renderer the app's map renderer derives from.
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.OS;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;

namespace Xamarin
{
	public static class FormsMaps
	{
		public static void Init(Activity activity, Bundle bundle)
		{
		}
	}
}

namespace Xamarin.Forms.Maps.Android
{
	/// <summary>Shows a Forms map in a Google map view; no renderer is made here.</summary>
	public class MapRenderer : ViewRenderer<Map, MapView>, GoogleMap.IOnCameraMoveListener
	{
		public MapRenderer(Context context) : base(context)
		{
		}

		protected GoogleMap NativeMap { get; set; }

		public void OnCameraMove()
		{
		}
	}
}
