// Stand-in for Xamarin.Forms.Maps' Android part (Xamarin.FormsMaps.Init, Xamarin.Forms.Maps.Android.MapRenderer): the map renderer the app's map renderer derives from, joining the Forms map and the Google map's camera.
using Android.App;
using Android.Content;
using System.ComponentModel;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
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
	/// <summary>
	/// Shows a Forms map in a Google map view: a region the element is moved to moves the camera,
	/// and a move of the camera (OnCameraMove) becomes the element's visible region.
	/// </summary>
	public class MapRenderer : ViewRenderer<Map, MapView>, GoogleMap.IOnCameraMoveListener
	{
		MapSpan fromCamera;

		public MapRenderer(Context context) : base(context)
		{
		}

		protected GoogleMap NativeMap { get; set; }

		protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
		{
			base.OnElementChanged(e);
			if (Control == null && e.NewElement != null)
				SetNativeControl(new MapView(Context));
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			MapSpan region = Element?.VisibleRegion;
			if (e.PropertyName == nameof(Map.VisibleRegion) && NativeMap != null && region != null && region != fromCamera)
			{
				var southWest = new LatLng(region.Center.Latitude - region.LatitudeDegrees / 2, region.Center.Longitude - region.LongitudeDegrees / 2);
				var northEast = new LatLng(region.Center.Latitude + region.LatitudeDegrees / 2, region.Center.Longitude + region.LongitudeDegrees / 2);
				NativeMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(southWest, northEast), 0));
			}
		}

		public void OnCameraMove()
		{
			if (NativeMap == null || Element == null)
				return;
			VisibleRegion visible = NativeMap.Projection.VisibleRegion;
			double longitudeDegrees = visible.FarRight.Longitude - visible.NearLeft.Longitude;
			fromCamera = new MapSpan(new Position(NativeMap.Target.Latitude, NativeMap.Target.Longitude),
				visible.FarRight.Latitude - visible.NearLeft.Latitude, longitudeDegrees <= 0 ? longitudeDegrees + 360 : longitudeDegrees);
			Element.SetVisibleRegion(fromCamera);
		}
	}
}
