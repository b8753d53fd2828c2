/*
 * Draws the shared map element on a Google Map, turning each pin into a generated bitmap made of a
 * status icon, a centred label and an optional count badge. Pins added before the native map is
 * ready are queued and then replayed in OnMapReady, which also restores the element's latest
 * region. Each added marker is stored with its optional action at the same index in two parallel
 * lists, so a tap on an info window can find and run that action. Generated icons, decoded
 * resources and per-status paints are cached across calls, and a route can be drawn as a polyline.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using XN = Xamarin.Forms.Maps.Android;
using GM = Android.Gms.Maps;

using AU = Android.Util;
using AG = Android.Graphics;
using AGD = Android.Graphics.Drawables;
using AGDR = Android.Graphics.Drawables.Shapes;
using talraRel.Helpers;
using Android.Gms.Location;
using PCLStorage;
using Android.OS;
using System.ComponentModel;
using System.IO;
using MapSpan = Xamarin.Forms.Maps.MapSpan;
using Survey.Helper;
using System.Linq;
using static talraRel.Android.MainActivity;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.ExtendedMap), typeof(talraRel.Android.ExtendedMapView_Android))]
namespace talraRel.Android
{
    public class ExtendedMapView_Android : Xamarin.Forms.Maps.Android.MapRenderer, ICustomMapRenderer, IOnMapReadyCallback
    {        
        /// <summary>
        /// The shared map element, captured once in OnElementChanged. It gets this renderer as its
        /// custom renderer and supplies the region to restore.
        /// </summary>
        ExtendedMap extendedMap;
        /// <summary>
        /// Markers added to the native map, in insertion order. Index i here matches index i in
        /// actions, and that is how OnInfoWindowClick finds a marker's action.
        /// </summary>
        Java.Util.ArrayList markers = new Java.Util.ArrayList();
        /// <summary>
        /// Pins requested while the native map was unavailable. OnMapReady drains this list and
        /// ClearPins empties it.
        /// </summary>
        List<QueuedPin> pinQueue = new List<QueuedPin>();
        List<Action> actions = new List<Action>();
        /// <summary>
        /// Icon cache keyed by place status, then label text, then badge count, so each distinct
        /// combination is drawn only once.
        /// </summary>
        Dictionary<MapPage.MapPlaceStatus, Dictionary<string, Dictionary<int, BitmapDescriptor>>> pinDescriptorMap = new Dictionary<MapPage.MapPlaceStatus, Dictionary<string, Dictionary<int, BitmapDescriptor>>>();
        /// <summary>
        /// Decoded source icons keyed by resource id, reused for every label and badge drawn on top
        /// of that icon.
        /// </summary>
        Dictionary<int, AG.Bitmap> resourceMap = new Dictionary<int, AG.Bitmap>();
        /// <summary>
        /// One bold anti-aliased paint per status, built on first use by GetStatusPaint.
        /// </summary>
        Dictionary<MapPage.MapPlaceStatus, AG.Paint> pinPaint = new Dictionary<MapPage.MapPlaceStatus, AG.Paint>();
        AG.Paint badgePaint;
        /// <summary>
        /// Badge circle radius in pixels; badgeOffset below is the inset of the badge centre from
        /// the icon's top right area.
        /// </summary>
        const int badgeSize = 26;
        const int badgeOffset = 8;
        /// <summary>
        /// Scale applied to the source icon; a 100 by 150 icon is drawn into roughly a 68 by 102
        /// area.
        /// </summary>
        const float iconScale = .68f;
        int pinCount;
        int bitmapCount;
        /// <summary>
        /// The native map once ready. While it is null or its handle is zero, AddPin queues pins
        /// instead of adding them.
        /// </summary>
        GM.GoogleMap setMap;
        /// <summary>
        /// One canvas reused for every generated icon; it is pointed at a new target bitmap before
        /// each drawing.
        /// </summary>
        AG.Canvas canvas;
        /// <summary>
        /// Extra space above and beside the icon that holds the count badge.
        /// </summary>
        int badgeAdjustment => 19;

        public ExtendedMapView_Android(Context context) : base(context)
        {
        }        

        public void OnMapReady(GoogleMap map)
        {
            // Only the first ready callback configures the map, so later calls do not attach
            // handlers twice or replay the queue again.
            if (setMap != null)
            {
                return;
            }

            NativeMap = map;
            setMap = map;
            setMap.InfoWindowClick += OnInfoWindowClick;
            setMap.MyLocationEnabled = true;
            // Swaps the default my-location behaviour for the nested listener, which animates to
            // App.Position when that position is valid.
            setMap.SetOnMyLocationButtonClickListener(new CustomMyLocationButtonListener(setMap));
            setMap.SetOnCameraMoveListener(this);
            extendedMap?.SetInitiated();
            {
                // Replays pins in queue order. setMap is already assigned here, so AddPin adds
                // each one directly instead of queuing it again.
                foreach (QueuedPin queuedPin in pinQueue)
                {
                    AddPin(queuedPin.pin, queuedPin.action);
                }
                // Cleared after the loop, not during it, because the list is being enumerated.
                pinQueue.Clear();
                MapSpan latestRegion = extendedMap?.latestRegion;
                if (latestRegion != null)
                {
                    // Applies a region that was requested before the native map existed.
                    extendedMap?.MoveToRegion(latestRegion);
                }
            }
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                if (extendedMap == null)
                {
                    extendedMap = (ExtendedMap)e.NewElement;
                    if (extendedMap != null)
                    {
                        extendedMap.customMapRenderer = this;
                        // GetMapAsync later calls OnMapReady. Only the first non-null element is
                        // captured, so later element changes keep the original one.
                        Control.GetMapAsync(this);
                    }
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only VisibleRegion changes are mirrored, and only while the Java map object is still
            // alive (non-zero handle).
            if (setMap != null && setMap.Handle!=IntPtr.Zero && e.PropertyName == "VisibleRegion")
            {
                VisibleRegion visibleRegion = setMap.Projection?.VisibleRegion;
                if (visibleRegion != null)
                {
                    if (extendedMap != null)
                    {
                        // Copies the native projection's current bounds back to the element.
                        extendedMap.VisibleBounds = visibleRegion.ToMapBounds();
                    }
                }
            }
        }

        public void OnInfoWindowClick(object sender, GM.GoogleMap.InfoWindowClickEventArgs e)
        {
            GM.Model.Marker found = e.Marker;
            if (found != null && markers != null)
            {
                // Markers that AddPin did not create are ignored. Otherwise the marker's index in
                // markers selects its action, and a pin added without an action does nothing.
                if (markers.Contains(found))
                {
                    Action action = actions[markers.IndexOf(found)];
                    if (action != null)
                    {
                        action.Invoke();
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (setMap != null && setMap.Handle != IntPtr.Zero)
            {
                // Detaches the click handler while the Java peer is still alive, so the map's
                // event no longer points at a disposed renderer.
                setMap.InfoWindowClick -= OnInfoWindowClick;
            }
            base.Dispose(disposing);
        }

        public void AddPin(ExtendedPin pin, Action action = null)
        {
            // With no usable map, the pin and its action are queued; OnMapReady later calls this
            // method again for each one.
            if (setMap == null || setMap.Handle == IntPtr.Zero)
            {
                pinQueue.Add(new QueuedPin()
                {
                    pin = pin,
                    action = action
                });
            }
            else
            {
                MarkerOptions markerOptions = new MarkerOptions();
                markerOptions.SetPosition(new LatLng(pin.Pin.Position.Latitude, pin.Pin.Position.Longitude));
                markerOptions.SetTitle(pin.Pin.Label);
                markerOptions.SetSnippet(pin.Pin.Address);
                // If building the custom icon throws, the error is tracked and the marker is still
                // added without the custom icon.
                try
                {
                    markerOptions.SetIcon(GetPinBitmap(pin));
                }
                catch (Exception ex)
                {
                    TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Medium);
                }
                Marker marker = setMap.AddMarker(markerOptions);
                // Marker and action are added together so they keep the same index.
                markers.Add(marker);
                actions.Add(action);
                pinCount++;
            }
        }

        public void ClearPins()
        {
            // Clearing both lists together keeps their indices aligned. Queued pins are dropped as
            // well, so they will not appear once the map becomes ready.
            markers.Clear();
            actions.Clear();
            pinQueue.Clear();
            if (setMap != null && setMap.Handle!=IntPtr.Zero)
            {
                // Clearing the native map also removes any route polyline drawn by DrawWaypoints.
                setMap.Clear();
            }
        }

        BitmapDescriptor GetPinBitmap(ExtendedPin pin)
        {
            // The white bold badge text paint is created lazily, once.
            if (badgePaint == null)
            {
                badgePaint = new AG.Paint(AG.PaintFlags.AntiAlias);
                badgePaint.SetTypeface(AG.Typeface.Create(badgePaint.Typeface, AG.TypefaceStyle.Bold));
                badgePaint.Color = AG.Color.White;
            }
            int resId = GetPinResource(pin);
            // The resource bitmap is decoded only the first time a status is seen; later labels or
            // counts for that status reuse resourceMap[resId].
            if (!pinDescriptorMap.ContainsKey(pin.PlaceStatus))
            {
                pinDescriptorMap[pin.PlaceStatus] = new Dictionary<string, Dictionary<int, BitmapDescriptor>>();
                if (!resourceMap.ContainsKey(resId))
                {
                    global::Android.Content.Res.Resources resources = GetResources();
                    resourceMap[resId] = AG.BitmapFactory.DecodeResource(resources, resId);
                }
            }
            Dictionary<string, Dictionary<int, BitmapDescriptor>> pinForStatusDictionary = pinDescriptorMap[pin.PlaceStatus];
            if (!pinForStatusDictionary.ContainsKey(pin.LabelText))
            {
                pinForStatusDictionary[pin.LabelText] = new Dictionary<int, BitmapDescriptor>();
            }
            Dictionary<int, BitmapDescriptor> pinForNumberDictionary = pinForStatusDictionary[pin.LabelText];
            // Only a label and count combination that is not yet cached gets drawn; cached
            // descriptors are returned straight away.
            if (!pinForNumberDictionary.ContainsKey(pin.BadgeCount))
            {
                AG.Bitmap bitmap = resourceMap[resId];
                int w1 = (int)(bitmap.Width * iconScale);
                int h1 = (int)(bitmap.Height * iconScale);
                // Example: for a 100 by 150 source, w1 = 68 and h1 = 102, so the target is 68 + 19
                // + 16 = 103 wide and 102 + 19 = 121 tall, which leaves room for the badge.
                int W = w1 + badgeAdjustment + 16;
                int H = h1 + badgeAdjustment;
                AG.Bitmap bitmap2 = AG.Bitmap.CreateBitmap(W, H, AG.Bitmap.Config.Argb8888);
                float desiredPixel = GetResources().DisplayMetrics.Density;
                string label = pin.LabelText;
                canvas = canvas ?? new AG.Canvas();
                canvas.SetBitmap(bitmap2);
                AG.Paint paint = GetPinPaint(pin);
                // The icon is drawn below the badge margin plus 16 pixels; with the example sizes
                // it fills the rectangle from (0, 35) to (68, 118).
                canvas.DrawBitmap(bitmap, new AG.Rect(0, 0, bitmap.Width, bitmap.Height), new AG.Rect(0, badgeAdjustment + 16, w1, h1 + 16), paint);
                // The cached status paint also draws the label and the badge circle, so its text
                // size is set here, scaled by screen density, before the label is measured.
                paint.TextSize = 20f * desiredPixel;
                AG.Rect bounds = new AG.Rect();
                paint.GetTextBounds(label, 0, label.Length, bounds);
                bool offsetNumberForNames = pin.PlaceStatus == MapPage.MapPlaceStatus.MapsDirectory;
                // The label is centred across the icon width. Vertically it sits at 40% of the
                // icon height plus the badge margin, or 48% for directory pins; for example
                // (int)(102 * .4) + 19 = 59, drawn at 75 after the 16 pixel shift.
                int x = (int)(w1 * .5f - bounds.Width() * .5f);
                int y = (int)(h1 * (offsetNumberForNames ? .48f : .4f)) + badgeAdjustment;
                canvas.DrawText(label, x, y + 16, paint);
                // Counts above one get a filled circle in the status colour, centred at (w1 + 8,
                // 27), which is (76, 27) in the example, with radius 26 and the count text centred
                // inside it.
                if (pin.BadgeCount > 1)
                {
                    canvas.DrawCircle(w1 - badgeOffset + 16, badgeAdjustment + badgeOffset, badgeSize, paint);
                    string countString = pin.BadgeCountString;
                    badgePaint.TextSize = 12f * desiredPixel;
                    badgePaint.GetTextBounds(countString, 0, countString.Length, bounds);
                    canvas.DrawText(countString, w1 - badgeOffset - bounds.Width() / 2f - 1f + 16, badgeAdjustment + badgeOffset + ((int)(float)bounds.Height() / 2.2f) - 1f, badgePaint);
                    pinForNumberDictionary[pin.BadgeCount] = BitmapDescriptorFactory.FromBitmap(bitmap2);
                }
                else
                {
                    // Counts of 0 and 1 look the same, so one descriptor is stored under both keys
                    // and either count then finds it in the cache.
                    BitmapDescriptor withoutBadge = BitmapDescriptorFactory.FromBitmap(bitmap2);
                    pinForNumberDictionary[0] = withoutBadge;
                    pinForNumberDictionary[1] = withoutBadge;
                }
                bitmapCount++;
            }
            // Reads the descriptor back through all three cache levels.
            return pinDescriptorMap[pin.PlaceStatus][pin.LabelText][pin.BadgeCount];
        }

        AG.Paint GetPinPaint(ExtendedPin pin)
        {
            return GetStatusPaint(pin.PlaceStatus);
        }

        AG.Paint GetStatusPaint(MapPage.MapPlaceStatus placeStatus)
        {
            // Statuses come in colour groups: Accepted with LoadedObjective, Message with
            // LoadedContact, and Coverage with LoadedCoverage. Waypoint has its own colour, and
            // every other status gets the default.
            if (!pinPaint.ContainsKey(placeStatus))
            {
                AG.Paint paint = new AG.Paint(AG.PaintFlags.AntiAlias);
                paint.SetTypeface(AG.Typeface.Create(paint.Typeface, AG.TypefaceStyle.Bold));
                switch (placeStatus)
                {
                    case MapPage.MapPlaceStatus.Accepted:
                    case MapPage.MapPlaceStatus.LoadedObjective:
                        {
                            paint.Color = new AG.Color(AG.Color.ParseColor("#ff765e"));
                            break;
                        }
                    case MapPage.MapPlaceStatus.Message:
                    case MapPage.MapPlaceStatus.LoadedContact:
                        {
                            paint.Color = new AG.Color(AG.Color.ParseColor("#6bab5c"));
                            break;
                        }
                    case MapPage.MapPlaceStatus.Coverage:
                    case MapPage.MapPlaceStatus.LoadedCoverage:
                        {
                            paint.Color = new AG.Color(AG.Color.ParseColor("#9c5cab"));
                            break;
                        }
                    case MapPage.MapPlaceStatus.Waypoint:
                        {
                            paint.Color = new AG.Color(AG.Color.ParseColor("#5790ca"));
                            break;
                        }
                    default:
                        {
                            paint.Color = new AG.Color(AG.Color.ParseColor("#af6358"));
                            break;
                        }
                }
                pinPaint[placeStatus] = paint;
            }
            return pinPaint[placeStatus];
        }

        int GetPinResource(ExtendedPin pin)
        {
            // Each listed status has its own mipmap icon; any status not listed uses the last-stop
            // icon.
            switch (pin.PlaceStatus)
            {
                case MapPage.MapPlaceStatus.Accepted:
                    {
                        return Resource.Mipmap.Pin_Accepted;
                    }
                case MapPage.MapPlaceStatus.Message:
                    {
                        return Resource.Mipmap.Pin_Message;
                    }
                case MapPage.MapPlaceStatus.Coverage:
                    {
                        return Resource.Mipmap.Pin_Coverage;
                    }
                case MapPage.MapPlaceStatus.Leader:
                    {
                        return Resource.Mipmap.Pin_SalesForceMember;
                    }
                case MapPage.MapPlaceStatus.Waypoint:
                    {
                        return Resource.Mipmap.Pin_Waypoint;
                    }
                case MapPage.MapPlaceStatus.LoadedCoverage:
                    {
                        return Resource.Mipmap.Pin_LoadedCoverage;
                    }
                case MapPage.MapPlaceStatus.LoadedContact:
                    {
                        return Resource.Mipmap.Pin_LoadedContact;
                    }
                case MapPage.MapPlaceStatus.LoadedObjective:
                    {
                        return Resource.Mipmap.Pin_LoadedObjective;
                    }
                case MapPage.MapPlaceStatus.PlaceOfBusiness:
                    {
                        return Resource.Mipmap.Pin_Business;
                    }
                case MapPage.MapPlaceStatus.Destination:
                    {
                        return Resource.Mipmap.Pin_GreenTag;
                    }
                default:
                    {
                        return Resource.Mipmap.Pin_LastStop;
                    }
            }
        }
        global::Android.Content.Res.Resources GetResources()
        {
            // Resources come first from the activity's static context, then from this view's
            // context, then from the view's own Resources property.
            global::Android.Content.Res.Resources resources = CONTEXT?.Resources;
            if (resources == null)
            {
                resources = Context?.Resources;
                if (resources == null)
                {
                    resources = Resources;
                }
            }
            return resources;
        }

        /// <summary>
        /// Method for drawing a polyLine on the map between the coordinates determined by the Google API.
        /// </summary>
        /// <param name="waypoints">Object containing all of the coordinates for the route/path to be drawn</param>
        public void DrawWaypoints(GoogleModels.Waypoints waypoints)
        {
            // Needs a live map and at least one route; only the first route's overview polyline is
            // drawn.
            if (setMap != null && setMap.Handle!=IntPtr.Zero && waypoints?.routes != null && waypoints.routes.Length > 0)
            {
                IEnumerable<Position> positions = null;
                try
                {
                    // A decoding failure is swallowed and leaves positions null; the next line
                    // returns when nothing was decoded.
                    positions = GoogleModels.DecodePolyline(waypoints.routes[0].overview_polyline?.points);
                }
                catch { }
                if (!positions.HasItems()) return;

                PolylineOptions line = new PolylineOptions();

                foreach (Position position in positions)
                {
                    line.Add(new LatLng(position.Latitude, position.Longitude));
                }

                // A five pixel line in the waypoint status colour, taken from the same paint that
                // draws waypoint pins.
                line.InvokeWidth(5.0f).InvokeColor(GetStatusPaint(MapPage.MapPlaceStatus.Waypoint).Color.ToArgb());

                setMap.AddPolyline(line);
            }
        }

        public void ClearWaypoints()
        {
        }

        class QueuedPin
        {
            public ExtendedPin pin { get; set; }
            public Action action { get; set; }
        }

        class CustomMyLocationButtonListener : Java.Lang.Object, GM.GoogleMap.IOnMyLocationButtonClickListener
        {
            GM.GoogleMap map;

            public CustomMyLocationButtonListener(GM.GoogleMap map)
            {
                this.map = map;
            }

            public bool OnMyLocationButtonClick()
            {
                // Returning true consumes the click, so the map's default centring does not run.
                // Without a valid app position or a live map, returning false falls back to that
                // default.
                if (Compare.IsValid(App.Position) && map!=null && map.Handle!=IntPtr.Zero)
                {
                    // Zooms to level 11.5 centred on the app's current position.
                    map.AnimateCamera(GM.CameraUpdateFactory.NewLatLngZoom(App.Position.ToAndroidMapsLatLng(), 11.5f));
                    return true;
                }
                return false;              
            }
        }
    }    
}
