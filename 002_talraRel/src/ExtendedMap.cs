/*
 * A map that starts at a fixed centre with a 1000-mile radius and routes pin changes through an
 * optional custom renderer. It reports region changes together with a guess at whether the user
 * caused them. VisibleBounds raises OnVisibleBoundsChanged only when a different MapBounds
 * instance is assigned, since the class has no equality override.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace talraRel
{
	public class ExtendedMap : Map
	{
		public delegate Task OnInitiatedArgs();
		public delegate void OnRegionChangeArgs(MapSpan visibleRegion, bool isUserInvoked);
		public event OnInitiatedArgs OnInitiated;
		public event OnRegionChangeArgs OnRegionChange;
		public event EventHandler<MapBounds> OnVisibleBoundsChanged;
		public MapSpan latestRegion;
		public DateTime latestRegionTime;

		MapBounds _mapBounds;
		public MapBounds VisibleBounds
		{
			get { return _mapBounds; }
			set
			{
				if (value == _mapBounds) return;
				_mapBounds = value;
				OnVisibleBoundsChanged?.Invoke(this, _mapBounds);
			}
		}

		public ICustomMapRenderer customMapRenderer;

		public ExtendedMap() : base(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(39.8282, -98.5795), Distance.FromMiles(1000)))
		{

		}

		public void SetInitiated()
		{
			// Handlers run on the main thread. With several subscribers, only the task returned by
			// the last handler is awaited.
			Device.BeginInvokeOnMainThread(async () =>
			{
				if (OnInitiated != null) await OnInitiated();
			});
		}

		public void AddPin(ExtendedPin pin, Action action = null)
		{
			// When a custom renderer is attached, it handles pins entirely, and the Pins
			// collection is left untouched.
			if (customMapRenderer != null)
			{
				customMapRenderer.AddPin(pin, action);
				return;
			}


			if (action != null) pin.Pin.Clicked += (sender, e) => action();
			Pins.Add(pin.Pin);
		}

		public void ClearPins()
		{
			if (customMapRenderer != null)
			{
				customMapRenderer.ClearPins();
				return;
			}
			
			Pins.Clear();
		}

		/// <summary>
		/// This hides the base MoveToRegion instead of overriding it, so calls made through a plain
		/// Map reference skip the timestamp.
		/// </summary>
		public void MoveToRegion(MapSpan span)
		{
			latestRegion = span;
			latestRegionTime = DateTime.UtcNow;
			base.MoveToRegion(span);
		}

		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
			if (propertyName == "VisibleRegion" && this.VisibleRegion != null)
			{
				// A change counts as user-invoked only when more than a second has passed since
				// the last MoveToRegion. For example, a move at 10.0 s followed by a change at
				// 10.4 s counts as programmatic, and one at 11.2 s counts as user-invoked. Before
				// any move, every change counts as user-invoked.
				var isUserInvoked = DateTime.Compare(DateTime.UtcNow, latestRegionTime.AddSeconds(1)) > 0;
				OnRegionChange?.Invoke(VisibleRegion, isUserInvoked);
			}
		}

		public class MapBounds
		{
			public Xamarin.Forms.Maps.Position NorthEast { get; set; }
			public Xamarin.Forms.Maps.Position SouthWest { get; set; }

			public override string ToString() 
			{
				return string.Format("[SW:({0},{1})", SouthWest.Latitude.ToString("F4"), SouthWest.Longitude.ToString("F4")) + 
					string.Format(",NE:({0},{1})]", NorthEast.Latitude.ToString("F4"), NorthEast.Longitude.ToString("F4"));
			}

			public MapBounds() { }

			public MapBounds(MapSpan span)
			{
				// Each corner lies half the span's extent from the centre. For example, centre
				// (10,20) with 2 by 4 degrees gives NE (11,22) and SW (9,18).
				NorthEast = new Xamarin.Forms.Maps.Position(span.Center.Latitude + (span.LatitudeDegrees * 0.5), span.Center.Longitude + (span.LongitudeDegrees * 0.5));
				SouthWest = new Xamarin.Forms.Maps.Position(span.Center.Latitude - (span.LatitudeDegrees * 0.5), span.Center.Longitude - (span.LongitudeDegrees * 0.5));
			}
		}
	}
}
