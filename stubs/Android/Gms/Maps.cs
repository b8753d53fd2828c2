// Stand-in for the Google Maps Android API (Android.Gms.Maps, .Maps.Model): a map that keeps its markers, lines and camera; nothing is drawn; the device's user drags it and taps its markers.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback
	{
		void OnMapReady(GoogleMap googleMap);
	}

	/// <summary>
	/// A map: markers, polylines and the camera (centre and zoom). The visible region is the part
	/// of the world a 360×640 dp view shows at that camera. The camera listener hears of the
	/// animations and the user's drags; a MoveCamera of the app's is not reported.
	/// </summary>
	public class GoogleMap : Java.Lang.Object
	{
		const double ViewWidthDp = 360, ViewHeightDp = 640, TileDp = 256;

		readonly List<Marker> markers = new List<Marker>();
		readonly List<Polyline> polylines = new List<Polyline>();
		IOnCameraMoveListener cameraMoveListener;
		IOnMyLocationButtonClickListener myLocationButtonClickListener;

		public LatLng Target { get; private set; } = new LatLng(0, 0);

		public float Zoom { get; private set; } = 2;

		public IReadOnlyList<Marker> Markers => markers;

		internal IReadOnlyList<Polyline> Polylines => polylines;

		public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;

		public bool MyLocationEnabled { get; set; }

		public Projection Projection => new Projection(VisibleRegionAt(Target, Zoom));

		static VisibleRegion VisibleRegionAt(LatLng center, float zoom)
		{
			double worldDp = TileDp * Math.Pow(2, zoom);
			double halfLongitude = Math.Min(180, ViewWidthDp / worldDp * 180);
			double centerY = MercatorY(center.Latitude);
			double halfY = ViewHeightDp / worldDp * Math.PI;
			LatLng nearLeft = new LatLng(MercatorLatitude(centerY - halfY), center.Longitude - halfLongitude);
			LatLng farRight = new LatLng(MercatorLatitude(centerY + halfY), center.Longitude + halfLongitude);
			return new VisibleRegion(nearLeft, new LatLng(nearLeft.Latitude, farRight.Longitude), new LatLng(farRight.Latitude, nearLeft.Longitude), farRight);
		}

		static double MercatorY(double latitude)
		{
			double radians = Math.Max(-85.05, Math.Min(85.05, latitude)) * Math.PI / 180;
			return Math.Log(Math.Tan(Math.PI / 4 + radians / 2));
		}

		// The zoom at which the view shows the bounds whole.
		internal static float ZoomToShow(LatLngBounds bounds)
		{
			double longitude = bounds.Northeast.Longitude - bounds.Southwest.Longitude;
			double y = MercatorY(bounds.Northeast.Latitude) - MercatorY(bounds.Southwest.Latitude);
			double scale = Math.Min(ViewWidthDp * 360 / TileDp / Math.Max(longitude <= 0 ? longitude + 360 : longitude, 1e-9), 2 * ViewHeightDp * Math.PI / TileDp / Math.Max(y, 1e-9));
			return (float)Math.Max(2, Math.Min(21, Math.Log2(scale)));
		}

		static double MercatorLatitude(double y) => Math.Max(-85.05, Math.Min(85.05, (2 * Math.Atan(Math.Exp(y)) - Math.PI / 2) * 180 / Math.PI));

		public Marker AddMarker(MarkerOptions options)
		{
			// A marker whose options have no position is added here with a null Position, where
			// the real map throws IllegalArgumentException because a position is required.
			var marker = new Marker(options);
			markers.Add(marker);
			return marker;
		}

		public Polyline AddPolyline(PolylineOptions options)
		{
			var line = new Polyline(options);
			polylines.Add(line);
			return line;
		}

		public void Clear()
		{
			markers.Clear();
			polylines.Clear();
		}

		/// <summary>
		/// The camera jumps at once and the listener hears one OnCameraMove, synchronously inside
		/// this call, where the real map moves over a duration and reports a stream of such calls.
		/// </summary>
		public void AnimateCamera(CameraUpdate update)
		{
			Target = update.Target;
			// The zoom is kept as given, with no clamp to the map's zoom range as the real map
			// applies.
			Zoom = update.Zoom;
			cameraMoveListener?.OnCameraMove();
		}

		public void MoveCamera(CameraUpdate update)
		{
			Target = update.Target;
			Zoom = update.Zoom;
		}

		/// <summary>The user drags the map until its centre is at the position.</summary>
		public void Drag(double latitude, double longitude)
		{
			Target = new LatLng(latitude, longitude);
			cameraMoveListener?.OnCameraMove();
		}

		/// <summary>The user taps the marker, then its info window.</summary>
		public void TapInfoWindow(Marker marker) => InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker));

		/// <summary>
		/// The user taps the my-location button (shown while MyLocationEnabled): the app's listener
		/// takes it, else the camera goes to the device's position.
		/// </summary>
		public void TapMyLocationButton()
		{
			if (MyLocationEnabled && myLocationButtonClickListener?.OnMyLocationButtonClick() != true && Host.Location is Locations.Location here)
				AnimateCamera(new CameraUpdate(new LatLng(here.Latitude, here.Longitude), Zoom));
		}

		public void SetOnCameraMoveListener(IOnCameraMoveListener listener)
		{
			cameraMoveListener = listener;
		}

		public void SetOnMyLocationButtonClickListener(IOnMyLocationButtonClickListener listener)
		{
			myLocationButtonClickListener = listener;
		}

		public interface IOnCameraMoveListener
		{
			void OnCameraMove();
		}

		public interface IOnMyLocationButtonClickListener
		{
			bool OnMyLocationButtonClick();
		}

		public interface ISnapshotReadyCallback
		{
			void OnSnapshotReady(Bitmap snapshot);
		}

		public class InfoWindowClickEventArgs : EventArgs
		{
			public InfoWindowClickEventArgs(Marker marker)
			{
				Marker = marker;
			}

			public Marker Marker { get; }
		}
	}

	public class Projection : Java.Lang.Object
	{
		internal Projection(VisibleRegion visibleRegion)
		{
			VisibleRegion = visibleRegion;
		}

		public VisibleRegion VisibleRegion { get; }
	}

	public class CameraUpdate : Java.Lang.Object
	{
		internal CameraUpdate(LatLng target, float zoom)
		{
			Target = target;
			Zoom = zoom;
		}

		internal LatLng Target { get; }

		internal float Zoom { get; }
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate(latLng, zoom);

		/// <summary>
		/// The padding is ignored, and the centre is the plain mean of the corners, so bounds
		/// across the 180th meridian, such as longitudes 170 to -170, get centre longitude 0, where
		/// the real map pads the bounds and centres such bounds at 180.
		/// </summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) =>
			new CameraUpdate(new LatLng((bounds.Southwest.Latitude + bounds.Northeast.Latitude) / 2, (bounds.Southwest.Longitude + bounds.Northeast.Longitude) / 2), GoogleMap.ZoomToShow(bounds));
	}

	/// <summary>Gives its map on the main loop, once it is asked for it.</summary>
	public class MapFragment : Java.Lang.Object
	{
		GoogleMap map;

		public void GetMapAsync(IOnMapReadyCallback callback)
		{
			map = map ?? new GoogleMap();
			new Handler(Looper.MainLooper).Post(() => callback.OnMapReady(map));
		}
	}

	public class MapView : FrameLayout
	{
		GoogleMap map;

		public MapView(Context context) : base(context)
		{
		}

		/// <summary>The map shown, once it was asked for.</summary>
		public GoogleMap Map => map;

		public void GetMapAsync(IOnMapReadyCallback callback)
		{
			map = map ?? new GoogleMap();
			new Handler(Looper.MainLooper).Post(() => callback.OnMapReady(map));
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude)
		{
			Latitude = Math.Max(-90, Math.Min(90, latitude));
			Longitude = longitude >= -180 && longitude < 180 ? longitude : ((longitude - 180) % 360 + 360) % 360 - 180;
		}

		public double Latitude { get; }

		public double Longitude { get; }

		public override string ToString() => $"lat/lng: ({Latitude},{Longitude})";
	}

	public class LatLngBounds : Java.Lang.Object
	{
		/// <summary>
		/// No check of the corners here: a southwest latitude above the northeast one is kept,
		/// where the real constructor throws IllegalArgumentException.
		/// </summary>
		public LatLngBounds(LatLng southwest, LatLng northeast)
		{
			Southwest = southwest;
			Northeast = northeast;
		}

		public LatLng Southwest { get; }

		public LatLng Northeast { get; }
	}

	public class VisibleRegion : Java.Lang.Object
	{
		internal VisibleRegion(LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight)
		{
			NearLeft = nearLeft;
			NearRight = nearRight;
			FarLeft = farLeft;
			FarRight = farRight;
		}

		public LatLng NearLeft { get; }

		internal LatLng NearRight { get; }

		internal LatLng FarLeft { get; }

		public LatLng FarRight { get; }
	}

	/// <summary>A marker's picture.</summary>
	public class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor(Bitmap bitmap)
		{
			Bitmap = bitmap;
		}

		internal Bitmap Bitmap { get; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromBitmap(Bitmap image) => new BitmapDescriptor(image);
	}

	public class MarkerOptions : Java.Lang.Object
	{
		internal LatLng Position { get; private set; }
		internal string Title { get; private set; }
		internal string Snippet { get; private set; }
		internal BitmapDescriptor Icon { get; private set; }

		public MarkerOptions SetPosition(LatLng latlng)
		{
			Position = latlng;
			return this;
		}

		public MarkerOptions SetTitle(string title)
		{
			Title = title;
			return this;
		}

		public MarkerOptions SetSnippet(string snippet)
		{
			Snippet = snippet;
			return this;
		}

		public MarkerOptions SetIcon(BitmapDescriptor iconDescriptor)
		{
			Icon = iconDescriptor;
			return this;
		}
	}

	public class Marker : Java.Lang.Object
	{
		internal Marker(MarkerOptions options)
		{
			Position = options.Position;
			Title = options.Title;
			Snippet = options.Snippet;
			Icon = options.Icon;
		}

		internal LatLng Position { get; }
		public string Title { get; }
		public string Snippet { get; }
		internal BitmapDescriptor Icon { get; }
	}

	public class PolylineOptions : Java.Lang.Object
	{
		internal List<LatLng> Points { get; } = new List<LatLng>();
		internal int Color { get; private set; } = unchecked((int)0xff000000);
		internal float Width { get; private set; } = 10;

		public PolylineOptions Add(LatLng point)
		{
			Points.Add(point);
			return this;
		}

		public PolylineOptions InvokeColor(int color)
		{
			Color = color;
			return this;
		}

		public PolylineOptions InvokeWidth(float width)
		{
			Width = width;
			return this;
		}
	}

	public class Polyline : Java.Lang.Object
	{
		internal Polyline(PolylineOptions options)
		{
			Points = options.Points.ToArray();
			Color = options.Color;
			Width = options.Width;
		}

		internal LatLng[] Points { get; }
		internal int Color { get; }
		internal float Width { get; }
	}
}
