/*
 * Shows survey places as pins on a map and lets the user filter them, search other areas and open
 * the closest routes. When the page appears it subscribes to map events and checks whether the map
 * can be used. If it can, SetLayout places the map and its overlays, and OnInitiated loads surveys
 * (UpdateSurveys), builds the filter control (UpdateFilter) and draws pins (Redraw). Each change
 * of the visible bounds recounts the places for every filter, relabels the segments and updates
 * the notice card and the "Search this area" button. The flags isInitiated, firstRedraw,
 * isUpdating and isRefreshing gate these steps. The visible region and the filter are saved when
 * the page disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using talraRel.Helpers;
using Model = talraRel.Model;

namespace talraRel
{
	public class MapPage : CustomPage
	{
		/// <summary>
		/// Distances in meters. MINIMUM is the smallest radius GetRecommendedDistanceMeters returns
		/// and the radius ScheduleZoom uses. DEFAULT is the fallback radius. LOCAL decides whether
		/// a point is near enough to use App.Surveys. REFRESH is how far the view center must move
		/// before Search is offered.
		/// </summary>
		private readonly double MINIMUM_DISTANCE_METERS = 2414.01;
		private readonly double DEFAULT_DISTANCE_METERS = 24140.1;
		private readonly double MAP_LOCAL_METERS = 16093.4;
		private readonly double MAP_REFRESH_METERS = 48280.2;
		/// <summary>
		/// Only the first entry of a place's status list picks its pin type, ordering and route
		/// lookup. ROUTE1 to ROUTE3 tag places on the first, second and third closest route.
		/// </summary>
		public enum MapPlaceStatus { ASSIGNED, STARTED, FINISHED, AVAILABLE, EXPIRING, REQUESTED, OFFERED, CLAIMING, ROUTE1, ROUTE2, ROUTE3, AVAILABLE_HOURLY, ASSIGNED_HOURLY, MapsDirectory, Accepted, Message, Coverage, Leader, Waypoint, LoadedCoverage, LoadedContact, LoadedObjective, PlaceOfBusiness, Destination };
		/// <summary>
		/// These strings serve as segment titles, as keys saved in Settings.MapFilterPreference,
		/// and as values that ShouldShowPlace and Redraw compare against literal text such as
		/// "Available". Changing a value means changing those literals too.
		/// </summary>
		public static class MapFilter
		{
			public const string AvailablePlaces = "Available";
			public const string Recommended = "Recommended";
			public const string AssignedPlaces = "Assigned";
			public const string Requested = "Requested";
			public const string Claiming = "Claiming";
			public const string AvailableDemos = "Available Demos";
			public const string AvailableResets = "Available Resets";
			public const string AvailableRoutes = "Closest Routes";
		}

		/// <summary>
		/// The survey list being drawn: App.Surveys while isDefaultSurveys is true, otherwise a
		/// DiscoverSurveys result for a distant area.
		/// </summary>
		private SurveyListModel surveys;
		/// <summary>
		/// When non-null, only this survey's places are drawn. UpdateSurveys may swap it for the
		/// matching survey from a discovery result.
		/// </summary>
		private SurveyModel survey;
		private ExtendedMap map = new ExtendedMap() { IsShowingUser = true, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
		private string filter;
		private bool showingRecommended;
		private DropDownList filterControl;
		private StackLayout filterLayout;
		private StackLayout disabledMapLayout;
		/// <summary>
		/// Ensures SetLayout adds the map and its overlays only once, however many times the map
		/// becomes available.
		/// </summary>
		private bool isLayoutSet;
		private bool isInitiated;
		/// <summary>
		/// Stays true until the first Redraw finishes. Until then the Refresh and Search commands
		/// and ShouldSearch do nothing.
		/// </summary>
		private bool firstRedraw = true;
		private HomePage.HomeTab tab = default(HomePage.HomeTab);
		/// <summary>
		/// Blocks a second UpdateSurveys from starting while one is awaiting a load. Refresh and
		/// Search also check it.
		/// </summary>
		bool isUpdating;
		bool isDefaultSurveys = true;
		/// <summary>
		/// True only while a refresh or discovery call is awaited. UpdateSearch uses it to show the
		/// grey "Searching..." state.
		/// </summary>
		private bool isRefreshing = false;
		/// <summary>
		/// Center of the last loaded survey list. ShouldSearch measures the view center's distance
		/// from it, and zero means nothing has been loaded yet.
		/// </summary>
		double currentLatitude = 0.0;
		double currentLongitude = 0.0;
		private StackLayout floatLayout;
		CardButton searchButton;
		private bool isShowingFilter = true;
		CardButton noticeLayout;
		private StackLayout routeLayout;
		bool isNewRegister;
		/// <summary>
		/// Write-only, so callers can set the notice text or its color without touching the card.
		/// </summary>
		public string NoticeText { set { SetNotice (value); } }
		public Color NoticeBackgroundColor { set { if (noticeLayout != null) { noticeLayout.BackgroundColor = value; } } }
		CustomLabel visiblePinCountLabel;
		TimeTrackingHelper trackingHelper = new TimeTrackingHelper ();
		/// <summary>
		/// The first non-zero value wins: the survey list's latitude, then the device position,
		/// then the last saved latitude, else 0. For example, a list latitude of 0 with a device
		/// latitude of 40.1 gives 40.1. The same chain applies to longitude.
		/// </summary>
		double LocalLatitude { get { return (App.Surveys != null && !talraRel.Utilities.IsZero (App.Surveys.latitude) ? App.Surveys.latitude : (App.Position != null && !talraRel.Utilities.IsZero (App.Position.Latitude) ? App.Position.Latitude : (!talraRel.Utilities.IsZero (Settings.LastLatitude) ? Settings.LastLatitude : 0))); } }
		double LocalLongitude { get { return (App.Surveys != null && !talraRel.Utilities.IsZero (App.Surveys.longitude) ? App.Surveys.longitude : (App.Position != null && !talraRel.Utilities.IsZero (App.Position.Longitude) ? App.Position.Longitude : (!talraRel.Utilities.IsZero (Settings.LastLongitude) ? Settings.LastLongitude : 0))); } }
		GoogleModels.Waypoints waypoints;
		/// <summary>
		/// Place/status pairs drawn by the last Redraw, before the filter is applied.
		/// GetPlaceStatusesInBounds reads it, so the counts cover every filter and not just the
		/// current one.
		/// </summary>
		List<Tuple<PlaceModel, List<MapPlaceStatus>>> activePlaceStatuses = new List<Tuple<PlaceModel, List<MapPlaceStatus>>>();
		/// <summary>
		/// A fixed batch passed by the caller. When it has items, the filter and Refresh are
		/// hidden, only these places are drawn, pin taps do nothing, and region and filter aren't
		/// saved.
		/// </summary>
		List<Tuple<PlaceModel, List<MapPlaceStatus>>> providedPlaceStatuses;

		/// <summary>
		/// Global map with no survey, the Projects tab and no batch.
		/// </summary>
		public MapPage() : this(null)
		{
		}

		/// <summary>
		/// Shows a fixed batch of places plus optional route waypoints, with no survey and no
		/// filter.
		/// </summary>
		public MapPage(List<Tuple<PlaceModel, List<MapPlaceStatus>>> batch, GoogleModels.Waypoints waypoints) : this(null, false, HomePage.HomeTab.PROJECTS, false, batch, waypoints)
		{
		}

		/// <summary>
		/// Builds the toolbar, the location-disabled fallback and the overlays, and wires Appearing
		/// and Disappearing. Content starts as an empty AbsoluteLayout; SetLayout and OnMapDisable
		/// later add children to the AbsoluteLayout they find inside a PopUpLayout content.
		/// </summary>
		public MapPage(SurveyModel forSurvey, bool isModal = false, HomePage.HomeTab tab = HomePage.HomeTab.PROJECTS, bool is_new_register = false, List<Tuple<PlaceModel, List<MapPlaceStatus>>> batch = null, GoogleModels.Waypoints waypoints = null)
		{
			Title = forSurvey == null ? "Map" : forSurvey.title;
			survey = forSurvey;
			this.Icon = "globe.png";
			isLayoutSet = false;
			this.tab = tab;
			isNewRegister = is_new_register;
			if (batch != null)
				isShowingFilter = false;
			providedPlaceStatuses = batch;
			this.waypoints = waypoints;
			// Availability checks and the settings buttons below all call App.DeviceInfo, so it is
			// resolved here if not already set.
			App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper> ();
			var infoButton = new ToolbarItem ("Info", "help.png", () => { }) { Command = new CustomCommand(async () =>{
					var legendPopup = new MapLegendPopup (this);
					ShowPopup (legendPopup);
					await legendPopup.Task;
				})};
			ToolbarItems.Add (infoButton);
			var refreshButton = new ToolbarItem ("Refresh", "reload.png", () => { }) { Command = new CustomCommand(async () => {
					// Ignored until the map has started and been drawn once, while an update runs,
					// or with no visible region. Otherwise it searches around the view center.
					if (!isInitiated || firstRedraw || isUpdating || map?.VisibleRegion == null)
						return;
					await Search(map.VisibleRegion.Center.Latitude, map.VisibleRegion.Center.Longitude);
				}) };
			// A fixed batch can't be refetched, so Refresh is offered only without one.
			if (!batch.HasItems() ) {
				ToolbarItems.Add (refreshButton);
			}
			// Snap recenters on the device position and keeps the current radius. It is added on
			// every platform except Android.
			if (!App.IsAndroid)
			{
				var snapButton = new ToolbarItem("Snap", "center.png", () =>
				{
					if (App.Position != null && map?.VisibleRegion != null)
					{
						var newSpan = MapSpan.FromCenterAndRadius(App.Position.ToMapsPosition(), map.VisibleRegion.Radius);
						if (newSpan != null)
							map.MoveToRegion(newSpan);
					}
				});
				ToolbarItems.Add(snapButton);
			}
			if (isModal) {
				var closeButton = new ToolbarItem ("Close", "", async () => await Close ());
				ToolbarItems.Add (closeButton);
			}

			var recheckButton = new CustomButton () {
				Text = "RECHECK", 
				VerticalOptions = LayoutOptions.End
			};
			// Disables itself and reruns the availability check. OnMapAvailable runs only when the
			// callback reports the map as available.
			recheckButton.Command = new Command (() => {
				recheckButton.IsEnabled = false;
				App.DeviceInfo.CheckMapAvailability (new Action<bool> (async (available) => { if (available) { await OnMapAvailable ();} }));
				if (recheckButton != null)
					recheckButton.IsEnabled = true;
			});
			// The message layout made here is nested below into a padded stack. That outer stack
			// replaces disabledMapLayout and is what OnMapDisable adds and SetLayout removes.
			disabledMapLayout = new StackLayout () {
				Padding = new Thickness (10, 20, 10, 0),
				Children = {
					new CustomLabel (NamedSize.Large, UI.Highlight) {
						Text = "You must have the your location settings turned on and the location permission for this app to use the map tab."
					}
				}
			};
			var settingsButton = new CustomButton () {
				Text = !App.IsAndroid ? "APP SETTINGS" : "LOCATION SETTINGS",
				VerticalOptions = LayoutOptions.End,
				IsBanner = true
			};
			settingsButton.Command = new Command (() => App.DeviceInfo.LaunchApplicationSettings (SettingsPageType.LOCATION));
			var settingsButton2 = new CustomButton () {
				Text = "PERMISSION SETTINGS",
				VerticalOptions = LayoutOptions.End,
				IsVisible = App.IsAndroid,
				IsBanner = true
			};
			settingsButton2.Command = new Command (() => App.DeviceInfo.LaunchApplicationSettings (SettingsPageType.PERMISSIONS));
			// The transparent FillAndExpand spacer pushes the settings and RECHECK buttons to the
			// bottom under the message.
			disabledMapLayout = new StackLayout () {
				Padding = 8,
				Spacing = 8,
				Children = {
					disabledMapLayout,
					new BoxView(){Color = Color.Transparent, VerticalOptions = LayoutOptions.FillAndExpand},
					settingsButton2,
					settingsButton,
					recheckButton
				}
			};
			// Filter bar placed at the top center at its own size. visiblePinCountLabel uses the
			// same bounds.
			filterLayout = new StackLayout{Padding = new Thickness (0, 5), Scale = 0.8, HorizontalOptions = LayoutOptions.Fill};

			AbsoluteLayout.SetLayoutFlags (filterLayout,AbsoluteLayoutFlags.PositionProportional);
			AbsoluteLayout.SetLayoutBounds (filterLayout, new Rectangle (0.5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			// The map fills the whole absolute layout, and the overlays added after it sit on top.
			AbsoluteLayout.SetLayoutFlags (map, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds (map, new Rectangle (0, 0, 1, 1));
			Padding = 0;
			Content = new AbsoluteLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			// Bottom overlay holding the notice card, the search button and the route buttons, in
			// that order. The bounds set below span the full width and anchor it to the bottom
			// edge.
			floatLayout = new StackLayout {
				Padding = 0,
				Spacing = 0,
				WidthRequest = 300
			};
			noticeLayout = new CardButton () {
				BorderThickness = 0,
				BackgroundColor = UI.Orange,
				TextColor = UI.White,
				Icon = App.IsIos ? "help_white.png" : "help.png",
				IconSize = 20,
				FontSize = 16,
				Margin = 25,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill,
				IsVisible = false
			};
			noticeLayout.View.Spacing = 10;
			noticeLayout.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command (() => { })
			});
			floatLayout.Children.Add (noticeLayout);
			searchButton = new CardButton () {
				Text = "Search this area",
				BorderThickness = 0,
				BorderColor = UI.PlaceholderGrey,
				BackgroundColor = UI.Green,
				TextColor = UI.White,
				FontSize = 16,
				Margin = 25,
				Icon = "ic_search_white.png",
				IconSize = 20,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill,
				IsVisible = false
			};
			searchButton.IconSpacing = 6;
			searchButton.View.Spacing = 10;
			// The search button is added only when the filter is shown, so a fixed batch never
			// offers Search.
			if (isShowingFilter) {
				floatLayout.Children.Add (searchButton);
			}
			// Tapping the search card runs the Refresh command, so the same guards apply.
			searchButton.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = refreshButton.Command
			});
			this.routeLayout = new StackLayout () {
				Orientation=StackOrientation.Horizontal,
				IsVisible = false,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Fill
			};
			floatLayout.Children.Add (routeLayout);
			visiblePinCountLabel = new CustomLabel (NamedSize.Medium, default(Color)) {
				FontSize=18,
			};
			AbsoluteLayout.SetLayoutFlags (visiblePinCountLabel, AbsoluteLayoutFlags.PositionProportional);
			AbsoluteLayout.SetLayoutBounds (visiblePinCountLabel, new Rectangle (0.5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags (floatLayout, AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.YProportional);
			AbsoluteLayout.SetLayoutBounds (floatLayout, new Rectangle (0, 1, 1, AbsoluteLayout.AutoSize));
			// Subscribes to map events on each appearance. If the map is unavailable, the disabled
			// layout is shown. Counts and the notice are refreshed at once from the current
			// bounds, and redrawing on survey sync starts here.
			this.Appearing += (sender, e) =>
			{
				if (map != null)
				{
					map.OnInitiated += OnInitiated;
					map.OnRegionChange += OnRegionChange;
					map.OnVisibleBoundsChanged += OnVisibleBoundsChanged;
				}
				App.DeviceInfo.CheckMapAvailability (new Action<bool> (async (available) => { if (available) { await OnMapAvailable ();} else OnMapDisable ();}));
				OnVisibleBoundsChanged (map, map.VisibleBounds);
				SurveyListModel.OnSurveysSyncedEvent += OnSurveysUpdatingEnd;
				trackingHelper.Start (this);
			};
			// Removes the same handlers Appearing added, so returning to the page doesn't
			// subscribe them twice.
			this.Disappearing += (sender, e) =>
			{
				if (map != null)
				{
					map.OnInitiated -= OnInitiated;
					map.OnRegionChange -= OnRegionChange;
					map.OnVisibleBoundsChanged -= OnVisibleBoundsChanged;
				}
				// Saves the view only after initialization and never for a fixed batch. The global
				// map uses the "map" key and also Settings.LastMapSpan; a survey map uses its id.
				// These are the spans Redraw restores.
				if (isInitiated)
				{
					if (map?.VisibleRegion != null && !providedPlaceStatuses.HasItems()) {
						if (forSurvey == null)
						{
							App.MapSpans["map"] = map.VisibleRegion;
							Settings.LastMapSpan = map.VisibleRegion;
						}
						else
						{
							App.MapSpans[forSurvey._id] = map.VisibleRegion;
						}
						Settings.MapFilterPreference = filter;
					}
				}
				// Removes the route lines Redraw drew from waypoints.
				if (waypoints != null)
					map.customMapRenderer?.ClearWaypoints();
				SurveyListModel.OnSurveysSyncedEvent -= OnSurveysUpdatingEnd;
				trackingHelper.Stop ();
			};
		}

		/// <summary>
		/// Makes sure the map is in the layout. On iOS, or when the map has already started, it
		/// goes straight to OnInitiated; otherwise the map's OnInitiated event starts it.
		/// </summary>
		async Task OnMapAvailable()
		{
			SetLayout ();
			if (App.IsIos || isInitiated)
				await OnInitiated ();
		}

		/// <summary>
		/// Removes the disabled notice if present, then adds the map, filter bar, bottom overlay
		/// and count label once. Children added later draw above earlier ones, so the map must come
		/// first.
		/// </summary>
		void SetLayout()
		{
			if ((Content as PopUpLayout)?.Content is AbsoluteLayout parent)
			{
				if (parent.Children.Contains (disabledMapLayout)) {
					parent.Children.Remove (disabledMapLayout);
				}
				if (!isLayoutSet) {
					parent.Children.Add (map);
					if (isShowingFilter)
					{
						parent.Children.Add (filterLayout);
					}
					parent.Children.Add (floatLayout);
					parent.Children.Add (visiblePinCountLabel);
					isLayoutSet = true;
				}
			}
		}

		/// <summary>
		/// The order matters. Surveys must be loaded before UpdateFilter because
		/// ShouldShowRecommended reads them, and the filter must be set before Redraw filters pins.
		/// A batch passes false because Redraw already fits the view to the batch.
		/// </summary>
		async Task OnInitiated()
		{
			isInitiated = true;
			SetLayout ();
			await UpdateSurveys ();
			UpdateFilter ();
			await Redraw (survey, providedPlaceStatuses.HasItems() ? false : true);
			// Shown only for a newly registered user, after the first draw.
			if (isNewRegister) {
				var welcomeString = "Welcome to Survey Merchandiser!";
				welcomeString = "Welcome to Survey Retail!";
				var popup = new StackLayout () {
					Padding = new Thickness (10, 10, 10, 10),
					Children = {
						new CustomLabel (UI.Styles.LabelSurveyTitle) {
							Text = welcomeString,
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							HorizontalTextAlignment = TextAlignment.Center
						},
						new CustomLabel (NamedSize.Medium) {
							Text = "From this page, you can explore available projects in your area.\n\nTo view projects in other areas, simply move to that area on the map and tap the \"Search\" button at the bottom of the page!\n\nTo view a complete list of projects available, tap the \"Close\" button at the top right of this page."
						},
						new CustomButton () {
							Text = "Close Message",
							Command = new Command (() => { DismissPopup (); }),
						}
					}
				};
				ShowPopup (popup);
			}
		}

		/// <summary>
		/// On iOS only, turns the new region into corner bounds and stores them in
		/// map.VisibleBounds.
		/// </summary>
		void OnRegionChange(MapSpan visibleRegion, bool isUserInvoked)
		{
			if (App.IsIos && map != null)
			{
				var visible = new ExtendedMap.MapBounds (visibleRegion);
				map.VisibleBounds = visible;
			}
		}

		/// <summary>
		/// For the places inside the bounds, counts how many each filter would show and writes "Key
		/// (n)" onto the matching segment. It then picks a notice for the current filter and
		/// updates the search button.
		/// </summary>
		void OnVisibleBoundsChanged(object sender, ExtendedMap.MapBounds mapBounds)
		{
			var placesInRegion = GetPlaceStatusesInBounds (mapBounds);
			var visiblePlacesCounts = new Dictionary<String, List<Tuple<PlaceModel, List<MapPlaceStatus>>>> () {
				{ "Assigned", placesInRegion.Where (x => ShouldShowPlace ("Assigned", x.Item2, x.Item1.survey_id)).ToList () },
				{ "Requested", placesInRegion.Where (x => ShouldShowPlace ("Requested", x.Item2, x.Item1.survey_id)).ToList () },
				{ "Available", placesInRegion.Where (x => ShouldShowPlace ("Available", x.Item2, x.Item1.survey_id)).ToList () },
				{ "Claiming", placesInRegion.Where (x => ShouldShowPlace ("Claiming", x.Item2, x.Item1.survey_id)).ToList () },
				{ "Available Demos", placesInRegion.Where (x => ShouldShowPlace ("Available Demos", x.Item2, x.Item1.survey_id)).ToList () },
				{ "Available Resets", placesInRegion.Where (x =>ShouldShowPlace ("Available Resets", x.Item2, x.Item1.survey_id)).ToList () }
			};
			// The Recommended count exists only when that segment may be shown. It tests place
			// flags directly rather than calling ShouldShowPlace.
			if (showingRecommended) {
				visiblePlacesCounts.Add ("Recommended", placesInRegion.Where (x => (x.Item1 != null && !x.Item1.is_assigned && x.Item1.is_recommended == true)).ToList ());
			}
			// Takes the three nearest routes by distance from the discovered list or from
			// App.Surveys, the same set Redraw and GetPlaceStatuses use.
			var visibleRoutes = (!isDefaultSurveys ?
				           ((surveys?.ActiveRequestClusters).AsNotNull().Concat ((surveys?.ActiveOffers).AsNotNull ()))
				           : (App.Surveys?.ActiveRequestClusters).AsNotNull ().Concat ((App.Surveys?.ActiveOffers).AsNotNull ()))
				?.OrderBy (x => x.distance).Take (3);
			// The Closest Routes count is the number of those routes with at least one place in
			// bounds. The placeholder tuples only feed Count: if 2 of 3 routes have a visible
			// place, the label reads "Closest Routes (2)".
			visiblePlacesCounts.Add ("Closest Routes", new List<Tuple<PlaceModel, List<MapPlaceStatus>>>());
			foreach (var route in visibleRoutes.AsNotNull()) {
				if ( placesInRegion.Any (x=>x.Item1 != null && route.survey_places.AsNotNull().Any(z=>z.place_id == x.Item1._id ))) {
					visiblePlacesCounts ["Closest Routes"].Add(new Tuple<PlaceModel, List<MapPlaceStatus>>(new PlaceModel(), new List<MapPlaceStatus>{MapPlaceStatus.ROUTE1}));
				}
			}
			// Update Filter counts if needed
			if (filterControl != null) {
				// Keys with no segment in the control, such as demos for most users, are skipped
				// when GetSegmentButton returns null.
				for (int i = 0; i < visiblePlacesCounts.Keys.Count; i++) {
					var key = visiblePlacesCounts.Keys.ElementAt (i);
					var segmentButton = filterControl.GetSegmentButton (key);
					if (segmentButton != null) {
						segmentButton.Text = string.Format ("{0} ({1})", key, visiblePlacesCounts [key].Count);
					}
				}
			}

			var visiblePlaces = placesInRegion.Where (x => ShouldShowPlace (filter, x.Item2, x.Item1.survey_id)).ToList ();
			var nonvisiblePlaces = placesInRegion.Except (visiblePlaces).ToList ();
			var visibleCount = visiblePlaces.Count;
			var nonvisibleCount = nonvisiblePlaces.Count;
			var msg = string.Empty;
			// No notice while Search is offered or on the routes filter. An empty area gets the
			// "nothing available" text. If everything in bounds is hidden, the notice names the
			// filter with the most places: with Available 4 and Assigned 1 it reads "There are 4
			// "Available" places currently hidden."
			if (!ShouldSearch () && filter != "Closest Routes")
			{
				if (visibleCount == 0 && nonvisibleCount == 0) {
					msg = "It doesn't appear that anything is currently available in this area.";
				}
				else if (visibleCount == 0 && nonvisibleCount > 0) {
					var highestCount = visiblePlacesCounts.Max (x => x.Value.Count);
					var type = string.Empty;
					if (highestCount > 0) {
						type = visiblePlacesCounts.First (x => x.Value.Count == highestCount).Key;
						msg = string.Format ("There are {0} \"{1}\" places currently hidden.", highestCount, type);
					}
				}
			}
			// Without a filter, the notice stays as it was. An empty message hides the card
			// through SetNotice.
			if (isShowingFilter)
				SetNotice (msg);
			UpdateSearch ();
		}

		/// <summary>
		/// The card's visibility follows whether Utilities.IsValid accepts the message, so an empty
		/// message hides it.
		/// </summary>
		void SetNotice(string noticeMessage)
		{
			if (noticeLayout == null)
				return;
			noticeLayout.Text = noticeMessage;
			noticeLayout.IsVisible = Utilities.IsValid (noticeMessage);
		}

		/// <summary>
		/// Returns the drawn place statuses whose coordinates lie inside the bounds, edges
		/// included. Min and max make the corner order irrelevant. Missing corners give an empty
		/// list.
		/// </summary>
		private List<Tuple<PlaceModel, List<MapPlaceStatus>>> GetPlaceStatusesInBounds(ExtendedMap.MapBounds mapBounds)
		{
			var activePinStatuses = new List<Tuple<PlaceModel, List<MapPlaceStatus>>> ();
			if (mapBounds == null || mapBounds.NorthEast == null || mapBounds.SouthWest == null)
				return activePinStatuses;
			if (activePlaceStatuses.HasItems ()) {
				var minLat = Math.Min (mapBounds.NorthEast.Latitude, mapBounds.SouthWest.Latitude);
				var maxLat = Math.Max (mapBounds.NorthEast.Latitude, mapBounds.SouthWest.Latitude);
				var minLong = Math.Min (mapBounds.NorthEast.Longitude, mapBounds.SouthWest.Longitude);
				var maxLong = Math.Max (mapBounds.NorthEast.Longitude, mapBounds.SouthWest.Longitude);
				activePinStatuses = activePlaceStatuses.Where (x => x.Item1.latitude >= minLat && x.Item1.latitude <= maxLat && x.Item1.longitude >= minLong && x.Item1.longitude <= maxLong).ToList ();
			}
			return activePinStatuses;
		}

		/// <summary>
		/// True when the flat-earth distance from the local position is under MAP_LOCAL_METERS,
		/// meaning App.Surveys already covers the point.
		/// </summary>
		bool IsLocal(double latitude, double longitude)
		{
			var distance = PlaceModel.FlatEarth (latitude, longitude, LocalLatitude, LocalLongitude);
			return distance < MAP_LOCAL_METERS;
		}

		/// <summary>
		/// Never while loading, before the first draw or on the routes filter. Otherwise true when
		/// the view center is more than MAP_REFRESH_METERS from the last loaded center; for
		/// example, 60000 m away gives true and 30000 m gives false.
		/// </summary>
		bool ShouldSearch ()
		{
			if (firstRedraw || isUpdating || !isInitiated || map?.VisibleRegion == null || filter == "Closest Routes")
				return false;
			var distance = PlaceModel.FlatEarth (map.VisibleRegion.Center.Latitude, map.VisibleRegion.Center.Longitude, currentLatitude, currentLongitude);
			return distance > MAP_REFRESH_METERS;
		}

		/// <summary>
		/// Loads surveys for the point with a refresh. If a remote list was adopted, it switches to
		/// the Available filter, then redraws without moving the view. If selecting the segment
		/// fires its handler, prevFilter already equals the new value, so no second redraw happens.
		/// </summary>
		async Task Search (double latitude = 0, double longitude = 0)
		{
			if (isUpdating || firstRedraw || !isInitiated)
				return;
			await UpdateSurveys (latitude, longitude, true);
			if (!isDefaultSurveys) {
				filter = MapFilter.AvailablePlaces;
				if (filterControl != null)
					filterControl.SelectedItem = MapFilter.AvailablePlaces;
			}
			await Redraw (survey, false);
		}

		/// <summary>
		/// Visible while refreshing, as a grey "Searching..." card, or whenever ShouldSearch is
		/// true, as a green prompt.
		/// </summary>
		void UpdateSearch ()
		{
			if (searchButton == null)
				return;
			searchButton.IsVisible = isRefreshing || ShouldSearch ();
			searchButton.BackgroundColor = isRefreshing ? UI.PlaceholderGrey : UI.Green;
			searchButton.Text = isRefreshing ? "Searching..." : "Search this area";
		}

		/// <summary>
		/// Adds the location-disabled layout on top. SetLayout removes it again once the map
		/// becomes available.
		/// </summary>
		void OnMapDisable()
		{
			if ((Content as PopUpLayout)?.Content is AbsoluteLayout parent) {
				parent.Children.Add (disabledMapLayout);
			}
		}

		/// <summary>
		/// Rebuilds the filter control on every call, removing the previous one first so two don't
		/// stack. The saved preference is checked against the known values, Recommended falls back
		/// to Available when it can't be shown, and on the global map's first draw the home tab's
		/// filter overrides the saved one.
		/// </summary>
		void UpdateFilter()
		{
			if (filterControl != null && filterControl.Parent == filterLayout) {
				filterLayout.Children.Remove (filterControl);
			}
			filter = Settings.MapFilterPreference;
			if (filter != MapFilter.AvailablePlaces && 
				filter != MapFilter.AssignedPlaces && 
				filter != MapFilter.Recommended && 
				filter != MapFilter.Requested && 
				filter != MapFilter.AvailableDemos && 
				filter != MapFilter.AvailableResets && 
				filter != MapFilter.AvailableRoutes &&
				filter != MapFilter.Claiming) {
				filter = MapFilter.AvailablePlaces;
				Settings.MapFilterPreference = MapFilter.AvailablePlaces;
			}
			if (filter == MapFilter.Recommended && !ShouldShowRecommended ()) {
				filter = MapFilter.AvailablePlaces;
				Settings.MapFilterPreference = MapFilter.AvailablePlaces;
			}
			if (survey == null && firstRedraw) {
				switch (tab) {
				case HomePage.HomeTab.ASSIGNMENTS:
					filter = MapFilter.AssignedPlaces;
					Settings.MapFilterPreference = MapFilter.AssignedPlaces;
					break;
				case HomePage.HomeTab.REQUESTS:
					filter = MapFilter.Requested;
					Settings.MapFilterPreference = MapFilter.Requested;
					break;
				case HomePage.HomeTab.PROJECTS:
					filter = MapFilter.AvailablePlaces;
					Settings.MapFilterPreference = MapFilter.AvailablePlaces;
					break;
				default:
					break;
				}
			}
			// Segment order: Assigned, Requested, Available, Claiming, Closest Routes. Then comes
			// one optional extra: Demos for demo users on the global map or a demo survey,
			// otherwise Recommended when allowed. Resets is added last for reset surveys.
			filterControl = new DropDownList (true) {
				HorizontalOptions = LayoutOptions.Fill,
				TintColor = UI.Green,
				WidthRequest = 300
			};
			filterControl.AddSegment (MapFilter.AssignedPlaces);
			filterControl.AddSegment (MapFilter.Requested);
			filterControl.AddSegment (MapFilter.AvailablePlaces);
			filterControl.AddSegment (MapFilter.Claiming);
			filterControl.AddSegment (MapFilter.AvailableRoutes);
			showingRecommended = ShouldShowRecommended ();
			if (App.User != null && (App.User.work_attributes.AsNotNull().Contains ("demo") || App.User.work_attributes.AsNotNull().Contains ("firebrand"))) {
				if (survey == null || (survey != null && survey.is_demo)) {
					filterControl.AddSegment (MapFilter.AvailableDemos);
				} else if (showingRecommended) {
					filterControl.AddSegment (MapFilter.Recommended);
				}
			} else if (showingRecommended) {
				filterControl.AddSegment (MapFilter.Recommended);
			}
			if (survey != null && survey.is_reset) {
				filterControl.AddSegment (MapFilter.AvailableResets);
			}
			// Saves the current region before redrawing, so when Redraw moves the view it goes
			// back to the same span instead of jumping. On Android after the first draw the view
			// isn't moved at all.
			filterControl.SelectedItemChanged += async (object sender, string e) => {
				var prevFilter = filter;
				filter = e;
				if (!providedPlaceStatuses.HasItems ()) {
					if (survey == null) {
						App.MapSpans ["map"] = map.VisibleRegion;
					} else {
						App.MapSpans [survey._id] = map.VisibleRegion;
					}
				}
				if (prevFilter != filter) {
					await Redraw (survey, App.IsAndroid && !firstRedraw ? false : true);
				}
				// After any filter change outside batch mode, asks the API whether the projects
				// list is available.
				if (providedPlaceStatuses == null || !providedPlaceStatuses.HasItems ()) {
					await App.Api.CheckProjectsListAvailable ();
				}
			};
			if (filter.Equals (MapFilter.AvailablePlaces)) {
				filterControl.SelectedItem = MapFilter.AvailablePlaces;
			} else if (filter.Equals (MapFilter.Requested)) {
				filterControl.SelectedItem = MapFilter.Requested;
			} else if (filter.Equals (MapFilter.Recommended)) {
				filterControl.SelectedItem = MapFilter.Recommended;
			} else if (filter.Equals (MapFilter.Claiming)) {
				filterControl.SelectedItem = MapFilter.Claiming;
			} else if (filter.Equals (MapFilter.AvailableRoutes)) {
				filterControl.SelectedItem = MapFilter.AvailableRoutes;
			}
			filterLayout.Children.Add (filterControl);
		}

		/// <summary>
		/// The main drawing pass. Responses load first because GetPlaceStatuses merges their
		/// places. A batch is framed with a 1.2 span factor and then drawn. A global map with no
		/// survey data is only centered and returns without pins. Otherwise pins are cleared and
		/// rebuilt from the filtered statuses.
		/// </summary>
		protected async Task Redraw(SurveyModel survey = null, bool moveToRegion = true)
		{
			if (App.Responses == null) {
				App.Responses = await Model.Load<ResponseListModel> (userInitiatedRefresh: true);
			}
			List<PlaceModel> allPlaces;
			if (providedPlaceStatuses.HasItems ()) {
				allPlaces = providedPlaceStatuses.Select (x => x.Item1).ToList ();
				map.MoveToRegion (PlaceModel.SpanForPlaces (allPlaces, 1.2));
			} else if (survey == null && isDefaultSurveys && (surveys == null || !surveys.surveys.HasItems())) {
				if (App.Position != null && App.Position.Latitude != 0.0 && App.Position.Longitude != 0.0) {
					map.MoveToRegion (MapSpan.FromCenterAndRadius (App.Position.ToMapsPosition (), Xamarin.Forms.Maps.Distance.FromMeters (DEFAULT_DISTANCE_METERS)));
				} else {
					map.MoveToRegion (MapSpan.FromCenterAndRadius (new Xamarin.Forms.Maps.Position (39.8282, -98.5795), Xamarin.Forms.Maps.Distance.FromMiles(1000)));
				}
				firstRedraw = false;
				return;
			}
			map.ClearPins ();
			if (waypoints != null)
				map.customMapRenderer?.DrawWaypoints (waypoints);
			// Drops places whose only status is FINISHED. For example, [FINISHED] is removed and
			// [FINISHED, AVAILABLE] is kept.
			List<Tuple<PlaceModel, List<MapPlaceStatus>>> allPlaceStatuses = (providedPlaceStatuses ?? GetPlaceStatuses (survey));
			// Remove finished places from map
			allPlaceStatuses = allPlaceStatuses.Where (x => x.Item2.FirstOrDefault () != MapPlaceStatus.FINISHED || x.Item2.Count != 1).ToList ();
			// Stored before filtering so the bounds counts in OnVisibleBoundsChanged cover every
			// filter.
			activePlaceStatuses = allPlaceStatuses;
			var iterationStart = System.DateTime.Now;
			double overheadTime = 0.0;
			double pinTime = 0.0;
			List<PlaceModel> pinLocations = new List<PlaceModel> ();
			IEnumerable<AssignmentOfferSummaryModel> visibleRoutes = (!isDefaultSurveys ?
				((surveys?.ActiveRequestClusters).AsNotNull().Concat((surveys?.ActiveOffers).AsNotNull()))
					: (App.Surveys?.ActiveRequestClusters).AsNotNull().Concat((App.Surveys?.ActiveOffers).AsNotNull()))
					?.OrderBy (x => x.distance).Take (3);
			// Route buttons show only when some place's first status is ROUTE1, which happens when
			// GetPlaceStatuses built the Closest Routes list.
			UpdateRouteLayout (visibleRoutes.HasItems() && allPlaceStatuses.AsNotNull().Any (x => x.Item2.AsNotNull().FirstOrDefault () == MapPlaceStatus.ROUTE1 ), visibleRoutes?.ToList ());
			// Per-place reward and count totals for global-map labels. Slot rewards are aggregated
			// only on the Available filter with the filter shown.
			var placeRewards = isDefaultSurveys ? App.Surveys.GetTotalRewardAndCountsForPlaces (isShowingFilter && filter == "Available") : surveys.GetTotalRewardAndCountsForPlaces (isShowingFilter && filter == "Available");
			foreach (var placeStatuses in allPlaceStatuses) {
				if (placeStatuses != null && ShouldShowPlace (filter, placeStatuses.Item2, placeStatuses.Item1.survey_id)) {
					var place = placeStatuses.Item1;
					var pinStart = System.DateTime.Now;
					var type = GetPinTypeForStatus (placeStatuses.Item2.FirstOrDefault ());
					// ROUTE1 to ROUTE3 map to indices 0 to 2 of the nearest routes, sorted the
					// same way GetPlaceStatuses numbered them.
					var isRoute = placeStatuses.Item2.FirstOrDefault () == MapPlaceStatus.ROUTE1 || placeStatuses.Item2.FirstOrDefault () == MapPlaceStatus.ROUTE2 || placeStatuses.Item2.FirstOrDefault () == MapPlaceStatus.ROUTE3;
					AssignmentOfferSummaryModel route = null;
					if (isRoute && visibleRoutes.HasItems()) {
						switch (placeStatuses.Item2.FirstOrDefault ()) {
						case MapPlaceStatus.ROUTE1:
							route = visibleRoutes.ElementAt (0);
							break;
						case MapPlaceStatus.ROUTE2:
							route = visibleRoutes.ElementAt (1);
							break;
						case MapPlaceStatus.ROUTE3:
							route = visibleRoutes.ElementAt (2);
							break;
						}
					}
					// Route pins use the route's message as their label; other pins use the
					// location name, or an empty string if it is null.
					var pin = new ExtendedPin () {
						Pin = new Pin () {
							Type = type,
							Position = place.ToMapsPosition (),
							Label = (isRoute && route != null ? route.message_string : place.location_name.OnNull ("")),
							Address = place.address + ", " + place.location
						},
						PlaceStatus = placeStatuses.Item2.FirstOrDefault (),
						LabelText = PinLabel (placeStatuses, placeRewards, isShowingFilter && filter == "Available", route),
						BadgeCount = PinBadgeCount (placeStatuses, placeRewards, isShowingFilter && filter == "Available")
					};
					overheadTime += (System.DateTime.Now - pinStart).TotalMilliseconds;
					var addPinStart = System.DateTime.Now;
					// Taps do nothing for a fixed batch. A route pin opens its cluster or offer
					// page. On the global map a pin opens place details. On a survey map, a place
					// with more than one assignment or with slots opens details, and any other
					// place shows the action sheet.
					map.AddPin (pin, async () => { 
						if (providedPlaceStatuses == null) {
							if (isRoute && route != null ) {
								if (route.is_claim_cluster || route.is_request_cluster) {
									await Navigation.PushAsync (new RequestClusterPage (route._id, route.is_claim_cluster));
								} else {
									await Navigation.PushAsync (new AssignmentOfferPage (route._id));
								}
							} else if (survey == null) {
								await Navigation.PushAsync (new PlaceDetailPage (place, null, surveys), App.ShouldAnimate);
							} else if (place.assignments != null && place.assignments?.Count > 1 || place.assignment_slots.HasItems ()) {
								await Navigation.PushAsync (new PlaceDetailPage (place, survey, surveys), App.ShouldAnimate);
							} else {
								await PlaceClickUtilities.ShowActionSheet (this, survey, place, survey == null ? "Global Map Page" : "Project Map Page");
							}
						}
					});
					pinLocations.Add (place);
					pinTime += (System.DateTime.Now - addPinStart).TotalMilliseconds;
				}
			}
			var iterationTime = System.DateTime.Now - iterationStart;
			// The saved span for "map" or the survey id wins. Otherwise the view centers on the
			// device with a radius fitted to the pins, and if that radius isn't the default it
			// zooms to the minimum after 2 seconds. Otherwise it centers on the first place. If
			// the view isn't moved, counts are recomputed directly.
			if (moveToRegion) {
				var key = survey == null ? "map" : survey._id;
				if (App.MapSpans.ContainsKey (key) && App.MapSpans [key] != null) {
					map.MoveToRegion (App.MapSpans [key]);
				} else if (App.Position != null && App.Position.Latitude != 0.0 && App.Position.Longitude != 0.0) {
					var recommendedDistance = GetRecommendedDistanceMeters (App.Position.ToMapsPosition (), pinLocations);
					map.MoveToRegion (MapSpan.FromCenterAndRadius (App.Position.ToMapsPosition (), Xamarin.Forms.Maps.Distance.FromMeters (recommendedDistance)));
					if (recommendedDistance != DEFAULT_DISTANCE_METERS)
						ScheduleZoom (MINIMUM_DISTANCE_METERS, 2.0f);
				} else {
					var place = allPlaceStatuses.FirstOrDefault ()?.Item1;
					if (place != null)
						map.MoveToRegion (MapSpan.FromCenterAndRadius (place.ToMapsPosition (), Xamarin.Forms.Maps.Distance.FromMeters (DEFAULT_DISTANCE_METERS)));
				}
			} else {
				OnVisibleBoundsChanged (map, map.VisibleBounds);
			}
			if (App.IsAndroid) {
				this.ForceLayout ();
			}
			// Cleared last, so ShouldSearch and Refresh stay off for the whole first draw.
			firstRedraw = false;
		}

		/// <summary>
		/// Rebuilds one card per route, showing its visit count and amount formatted as currency.
		/// The first three cards get fixed colors by position. Cards are built even when
		/// should_show hides the row.
		/// </summary>
		void UpdateRouteLayout(bool should_show, List<AssignmentOfferSummaryModel> available_routes) {
			if (routeLayout == null)
				return;
			routeLayout.Children.Clear ();
			Color routeColor = new Color (0.6862745098039216, 0.38823529411764707, 0.34509803921568627);
			var colorCounter = 0;
			foreach (var route in available_routes.AsNotNull()) {
				if (colorCounter == 0) {
					routeColor = new Color (0.611764705882353, 0.3607843137254902, 0.6705882352941176);
				} else if (colorCounter == 1) {
					routeColor = new Color (0.4196078431372549, 0.6705882352941176, 0.3607843137254902);
				} else if (colorCounter == 2) {
					routeColor = new Color (1, 0.4627450980392157, 0.3686274509803922);
				}
				var button = new CardButton () { 
					Text = string.Format("{0} visits\n{1}", route.survey_places.Count, string.Format ("{0:C}", route.amount)), 
					TextColor = UI.White,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					BackgroundColor = routeColor
				};
				colorCounter += 1;
				button.GestureRecognizers.Add (new TapGestureRecognizer () {
					Command = new Command (async () => {
						if (route.is_claim_cluster || route.is_request_cluster) {
							await Navigation.PushAsync (new RequestClusterPage (route._id, route.is_claim_cluster));
						} else {
							await Navigation.PushAsync (new AssignmentOfferPage (route._id));
						}
					})
				});
				routeLayout.Children.Add (button);
			}
			routeLayout.IsVisible = should_show;
		}

		/// <summary>
		/// A status list that is empty or all FINISHED is hidden, because All is true for an empty
		/// list. Without a filter, every other place is shown. Recommended and Closest Routes pass
		/// everything else, because GetPlaceStatuses already narrowed those lists. For example,
		/// [REQUESTED] is hidden under Available, and [AVAILABLE, REQUESTED] is shown under
		/// Requested.
		/// </summary>
		bool ShouldShowPlace (string filter, List<MapPlaceStatus> status, string survey_id)
		{
			if (status.All (x => x == MapPlaceStatus.FINISHED)) {
				return false;
			}
			if (!isShowingFilter) {
				return true;
			}
			// Assigned needs an ASSIGNED, STARTED, OFFERED or EXPIRING status. Requested needs
			// REQUESTED, Claiming needs CLAIMING, and places whose statuses are all AVAILABLE are
			// hidden from both Assigned and Requested.
			if ((filter == "Assigned" || filter == "Requested") && 
					(status.All(x => x == MapPlaceStatus.AVAILABLE))) {
				return false;
			} else if (filter == "Requested" && !status.Contains (MapPlaceStatus.REQUESTED)) {
				return false;
			}
			if (filter == "Assigned" && 
				(	!status.Contains (MapPlaceStatus.ASSIGNED) && 
					!status.Contains (MapPlaceStatus.STARTED) && 
					!status.Contains (MapPlaceStatus.OFFERED) && 
					!status.Contains (MapPlaceStatus.EXPIRING))) 
			{
				return false;
			} else if (filter == "Claiming" && !status.Contains (MapPlaceStatus.CLAIMING)) {
				return false;
			}
			if ((filter == "Assigned" || filter == "Available") && status.All (x => x == MapPlaceStatus.REQUESTED)) {
				return false;
			}
			// Demos and Resets need a survey id whose survey in the current list has is_demo or
			// is_reset set. Places that are only requested or only assigned are hidden from both.
			if (filter == "Available Demos") {
				if (string.IsNullOrEmpty (survey_id) || (status.All (x => x == MapPlaceStatus.REQUESTED) || status.All (x => x == MapPlaceStatus.ASSIGNED))) {
					return false;
				}
				var survey = surveys.surveys.FirstOrDefault (x => x._id == survey_id);
				if (survey == null || !survey.is_demo) {
					return false;
				}
			}
			if (filter == "Available Resets") {
				if (string.IsNullOrEmpty (survey_id) || (status.All (x => x == MapPlaceStatus.REQUESTED) || status.All (x => x == MapPlaceStatus.ASSIGNED))) {
					return false;
				}
				var survey = surveys.surveys.FirstOrDefault (x => x._id == survey_id);
				if (survey == null || !survey.is_reset) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// One-shot timer, since the callback returns false. It zooms to the given radius around
		/// the current center, but only if the page is still attached and initialized.
		/// </summary>
		void ScheduleZoom (double meters, float seconds)
		{
			Device.StartTimer (TimeSpan.FromSeconds (seconds), () => {
				if (Parent != null && isInitiated)
				{
					if (map?.VisibleRegion != null)
						map.MoveToRegion (MapSpan.FromCenterAndRadius (map.VisibleRegion.Center, Xamarin.Forms.Maps.Distance.FromMeters (meters)));
				}
				return false;
			});
		}

		/// <summary>
		/// Reward cents come from the totals dictionary on the global map, or from the survey
		/// otherwise. A place on a route is labeled with its 1-based position in that route
		/// instead. Amounts under 100 use currency format with one decimal only when fractional,
		/// then whole dollars, then thousands: 1250 cents gives "$12.5", 25000 gives "$250" and
		/// 150000 gives "$1.5K".
		/// </summary>
		string PinLabel(Tuple<PlaceModel, List<MapPlaceStatus>> placeStatus, Dictionary<string, PlaceCountsModel> totalPlaceCounts, bool aggregateSlotReward = true, AssignmentOfferSummaryModel route = null)
		{
			var totalCents = 0;
			var place = placeStatus.Item1;
			if (survey == null)
			{
				if (!string.IsNullOrEmpty (place._id) && totalPlaceCounts.ContainsKey (place._id)) {
					totalCents = totalPlaceCounts [place._id].RewardCents;
				}
			}
			else
			{
				totalCents = survey.PlaceRewardCents (place, aggregateSlotReward);
			}
			if (route != null && (placeStatus.Item2?.FirstOrDefault () == MapPlaceStatus.ROUTE1 || placeStatus.Item2?.FirstOrDefault () == MapPlaceStatus.ROUTE2 || placeStatus.Item2?.FirstOrDefault () == MapPlaceStatus.ROUTE3)) {
				var id = route.survey_places.AsNotNull ().FirstOrDefault (x => !string.IsNullOrEmpty (place._id) && x.place_id == place._id);
				if (id != null) {
					return (route.survey_places.IndexOf (id) + 1).ToString ();
				}
			}
			var cost = (totalCents == 0 ? 0 : (double)totalCents / 100.0);
			if (cost < 100.0) {
				return cost % 1.0 != 0.0 ? cost.ToString ("C1") : cost.ToString ("C0");
			}
			var format = cost >= 1000.0 ? "$" + (cost / 1000.0).ToString ("N1") + "K" : "$" + Math.Floor (cost).ToString ();
			return format;
		}

		/// <summary>
		/// Uses the same source choice as PinLabel. A place missing from the totals dictionary, or
		/// with no id, gets 0.
		/// </summary>
		int PinBadgeCount(Tuple<PlaceModel, List<MapPlaceStatus>> placeStatus, Dictionary<string, PlaceCountsModel> totalPlaceCounts, bool aggregateSlots = true)
		{
			var placeCount = 0;
			var place = placeStatus.Item1;
			if (survey == null)
			{
				if (!string.IsNullOrEmpty (place._id) && totalPlaceCounts.ContainsKey (place._id)) {
					placeCount = totalPlaceCounts [place._id].PlaceCount;
				}
			}
			else
			{
				placeCount = survey.PlaceCount (place, aggregateSlots);
			}
			return placeCount;
		}

		/// <summary>
		/// Only on the Projects tab with surveys loaded. The global map needs recommended_places in
		/// the list; a survey map needs one of its places to be recommended and unassigned.
		/// </summary>
		bool ShouldShowRecommended()
		{
			return tab == HomePage.HomeTab.PROJECTS && surveys != null ? 
				(survey == null && surveys.recommended_places.HasItems() ? 
					true : 
					(survey == null ? 
						false : 
						survey.places.AsNotNull().Any(x => x != null && x.is_recommended == true && x.is_assigned == false))) : 
				false;
		}

		/// <summary>
		/// Gathers places from the whole list, or from the survey, and adds response places (only
		/// those for the survey on a survey map). Recommended yields unassigned recommended places,
		/// de-duplicated, marked AVAILABLE. Closest Routes tags each top route's places ROUTE1,
		/// ROUTE2 or ROUTE3; de-duplication is per route, so a place on two routes appears twice.
		/// Any other filter uses the static overload.
		/// </summary>
		List<Tuple<PlaceModel, List<MapPlaceStatus>>> GetPlaceStatuses(SurveyModel survey = null)
		{
			// Get all places
			var places = new List<PlaceModel> ();
			if (survey == null) {
				places = surveys.survey_places.AsNotNull ().Select (x => x.place).ToList ();
				if (App.Responses != null) {
					places = places.Concat (App.Responses.survey_places.AsNotNull ().Select (x => x.place).ToList ()).ToList ();
				}
			} else {
				places = survey.survey_places.AsNotNull ().Select (x => x.place).ToList ();
				if (App.Responses != null) {
					places = places.Concat (App.Responses.survey_places.AsNotNull ().Where (x => x.survey._id == survey._id).Select (x => x.place).ToList ()).ToList ();
				}
			}

			if (filter == "Recommended") {
				return places.AsNotNull ().Where (x => x != null && x.is_assigned == false && x.is_recommended == true).DistinctBy (x => x._id).Select (x => new Tuple<PlaceModel, List<MapPlaceStatus>>(x, new List<MapPlaceStatus>(){ MapPlaceStatus.AVAILABLE })).ToList ();
			} else if (filter == "Closest Routes") {
				var visibleRoutes = (!isDefaultSurveys ?
					((surveys?.ActiveRequestClusters).AsNotNull().Concat((surveys?.ActiveOffers).AsNotNull()))
						: (App.Surveys?.ActiveRequestClusters).AsNotNull().Concat((App.Surveys?.ActiveOffers).AsNotNull()))
						?.OrderBy (x => x.distance).Take (3);
				List<Tuple<PlaceModel, List<MapPlaceStatus>>> return_places = new List<Tuple<PlaceModel, List<MapPlaceStatus>>>();
				var index = 1;
				foreach (var route in visibleRoutes.AsNotNull()) {
					return_places = return_places.Concat (places.AsNotNull ().Where (x => x != null && route.survey_places.AsNotNull().Any(z=>z.place_id == x._id)).DistinctBy (x => x._id).Select (x => new Tuple<PlaceModel, List<MapPlaceStatus>>(x, new List<MapPlaceStatus>(){ (index == 1 ? MapPlaceStatus.ROUTE1 : (index == 2 ? MapPlaceStatus.ROUTE2 : MapPlaceStatus.ROUTE3)) })).ToList ()).ToList ();
					index += 1;
				}
				return return_places;
			}

			return GetPlaceStatuses(places);
		}

		/// <summary>
		/// Pairs each place with its MapStatuses and sorts by the priority of the first status,
		/// from OFFERED down to FINISHED. It then groups by id and merges the lists. GroupBy keeps
		/// first-seen order, so the merged list starts with the highest-priority entry: [AVAILABLE]
		/// and [ASSIGNED] for one id merge to [ASSIGNED, AVAILABLE].
		/// </summary>
		public static List<Tuple<PlaceModel, List<MapPlaceStatus>>> GetPlaceStatuses(List<PlaceModel> places)
		{
			var pins = Utilities.ForEach (places, place => new Tuple<PlaceModel, List<MapPlaceStatus>>(place, place.MapStatuses)).OrderByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.OFFERED).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.EXPIRING).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.STARTED).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.ASSIGNED).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.CLAIMING).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.AVAILABLE).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.REQUESTED).ThenByDescending (x => x.Item2.FirstOrDefault () == MapPlaceStatus.FINISHED).GroupBy (x => x.Item1._id).Select (x => new Tuple<PlaceModel, List<MapPlaceStatus>>(x.FirstOrDefault ()?.Item1, x.SelectMany (y => y.Item2).ToList ())).ToList ();
			return pins;
		}

        /// <summary>
        /// ASSIGNED, FINISHED, STARTED and EXPIRING get their own pin types; every other status,
        /// routes included, uses Place.
        /// </summary>
        Xamarin.Forms.Maps.PinType GetPinTypeForStatus(MapPlaceStatus status)
		{
			switch (status)
			{
			case (MapPlaceStatus.ASSIGNED):
				return Xamarin.Forms.Maps.PinType.SavedPin;
			case (MapPlaceStatus.FINISHED):
				return Xamarin.Forms.Maps.PinType.SearchResult;
			case (MapPlaceStatus.STARTED):
				return Xamarin.Forms.Maps.PinType.Generic;
			case (MapPlaceStatus.EXPIRING):
				return Xamarin.Forms.Maps.PinType.SearchResult;
			default:
				return Xamarin.Forms.Maps.PinType.Place;
			}
		}

		/// <summary>
		/// Stops showing the user's location while the app is in the background; OnEnterForeground
		/// turns it back on.
		/// </summary>
		protected override void OnEnterBackground (App sender)
		{
			base.OnEnterBackground (sender);
			map.IsShowingUser = false;
		}

		protected override void OnEnterForeground (App sender)
		{
			base.OnEnterForeground (sender);
			map.IsShowingUser = true;
		}

		/// <summary>
		/// Zero coordinates fall back to the last loaded center. A zero, unknown or local point
		/// uses App.Surveys, loading it if missing and force-refreshing when asked. A remote point
		/// is fetched only when refresh is requested. A result is adopted only if it has places
		/// and, on a survey map, contains that survey. The stored center then follows the current
		/// list.
		/// </summary>
		async Task UpdateSurveys(double latitude = 0, double longitude = 0, bool refresh = false)
		{
			UpdateSearch ();
			if (isUpdating)
				return;
			isUpdating = true;
			if (talraRel.Utilities.IsZero (latitude) || talraRel.Utilities.IsZero (longitude)) {
				latitude = currentLatitude;
				longitude = currentLongitude;
			}
			if (talraRel.Utilities.IsZero (latitude) || talraRel.Utilities.IsZero (longitude) || IsLocal(latitude, longitude)) {
				if (App.Surveys == null)
					App.Surveys = await Model.Load<SurveyListModel> ();
				if (refresh) {
					isRefreshing = true;
					UpdateSearch ();
					await API.RefreshSurveys (force: true);
					isRefreshing = false;
				}
				surveys = App.Surveys;
				isDefaultSurveys = true;
				// A list without coordinates takes the local position, so later IsLocal and
				// ShouldSearch checks have a center to measure from.
				if ((talraRel.Utilities.IsZero (surveys.latitude) || talraRel.Utilities.IsZero (surveys.longitude)) && App.Position != null) {
					surveys.latitude = LocalLatitude;
					surveys.longitude = LocalLongitude;
				}
			} else if (refresh) {
				isRefreshing = true;
				UpdateSearch ();
				TrackingHelper.TrackEvent ("MapPage", "Discover", "Surveys");
				var refetchedSurveys = await App.Api.DiscoverSurveys (latitude, longitude, survey?._id);
				isRefreshing = false;
				if (refetchedSurveys.survey_places.HasItems ()) {
					if (survey == null) {
						surveys = refetchedSurveys;
						isDefaultSurveys = false;
					} else if (Utilities.IsValid (survey._id) && refetchedSurveys.Contains (survey._id)) {
						survey = refetchedSurveys.Get (survey._id);
						surveys = refetchedSurveys;
						isDefaultSurveys = false;
					}
				}
			}
			if (surveys != null) {
				currentLatitude = surveys.latitude;
				currentLongitude = surveys.longitude;
			}
			isUpdating = false;
			UpdateSearch ();
		}

		/// <summary>
		/// Measures flat-earth distances to the distinct places, keeps nonzero ones up to the
		/// cutoff, and takes the nearest ten. The farthest of these plus 10% becomes the radius,
		/// raised to at least the minimum. For example, farthest 5000 m gives 5500, and farthest
		/// 1000 m gives 1100, which is raised to 2414.01.
		/// </summary>
		double GetRecommendedDistanceMeters(Xamarin.Forms.Maps.Position center, List<PlaceModel> visiblePlaces)
		{
			if (!visiblePlaces.HasItems ())
				return DEFAULT_DISTANCE_METERS;
			var distances = visiblePlaces.Distinct ().ToDictionary (x => x, x => PlaceModel.FlatEarth (center.Latitude, center.Longitude, x.latitude, x.longitude));
			var filteredDistances = distances.Where (x => !talraRel.Utilities.IsZero (x.Value) && x.Value <= 64373.6).OrderBy (x => x.Value).Take (10);
			if (!filteredDistances.HasItems ())
				return DEFAULT_DISTANCE_METERS;
			var maximumDistance = filteredDistances.Max (x => x.Value) * 1.1f;
			return Math.Max (maximumDistance, MINIMUM_DISTANCE_METERS);
		}

		/// <summary>
		/// Runs when a survey sync finishes, only while the page is subscribed between Appearing
		/// and Disappearing. It redraws on the main thread without moving the view.
		/// </summary>
		void OnSurveysUpdatingEnd(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null)
		{
			Device.BeginInvokeOnMainThread (async()=>{
				await Redraw (survey, false);
			});
		}
	}
}
