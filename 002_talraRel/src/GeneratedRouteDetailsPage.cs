/*
 * Presents a generated route of offered assignments and lets the user claim all of them at once.
 * Each time the page appears and the route has no waypoints yet, it asks the Google waypoints call
 * for them and appends distance, time and the offer total to the header. The map toolbar item uses
 * those same waypoints for its notice. ClaimAll sends the whole route to ProcessGeneratedOffer and
 * reports successes and per-place declines. It then updates each claimed assignment and narrows
 * both the list and the route to the assignments still available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NControl.Abstractions;
using Newtonsoft.Json;
using Plugin.Toasts;
using Plugin.Settings;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class GeneratedRouteDetailsPage : SurveyPlacePage
	{
		/// <summary>
		/// Kept so ClaimAll can disable it once every place in the route has been claimed.
		/// </summary>
		CustomButton claim = null;
		/// <summary>
		/// The route shown here; the Appearing handler and ClaimAll write its waypoints, batch id
		/// and place list back onto it.
		/// </summary>
		AssignmentOfferSummaryModel route = null;

		public GeneratedRouteDetailsPage (AssignmentOfferSummaryModel route) : base("Generated Route", "Route", "This route was generated for you based on the constraints that you provided.\n\nTap the map icon above to view the route and estimated travel time.", null, route.generated_survey_places)
		{
			this.route = route;

			var toolbar = new ToolbarItem ("Map", "globe_toolbar.png", async () => {
				// Projects each offered survey place to its place; the map opens only when at
				// least one exists, and its notice reports that count.
				var places = route.generated_survey_places.Select(x => x.place).ToList();

				if(places.HasItems()) {

					var statuses = MapPage.GetPlaceStatuses(places.ToList());
					// Distance is shown in miles to one decimal and time in whole minutes, e.g.
					// 1800 seconds gives "~30 minutes"; both lines stay empty until waypoints have
					// been fetched.
					var t = route?.waypoints == null || !route.waypoints.is_roundtrip ? "" : " (Round-Trip)";
					var s = route?.waypoints == null ? "" : $"\n[{(route.waypoints.DistanceMeters / PlaceModel.MilesToMeters).ToString("N1")} miles{t}]";
					var m = route?.waypoints == null ? "" : $"\n[~{(route.waypoints.DurationSeconds / 60d).ToString("N0")} minutes{t}]";

					await Navigation.PushAsync (new MapPage (statuses, route?.waypoints) { NoticeText = $"Displaying {places.Count} assignments offered to you.{s}{m}", NoticeBackgroundColor = Color.FromHex("5790ca") }, App.ShouldAnimate);
				}
			}, order: ToolbarItemOrder.Default);

			ToolbarItems.Add (toolbar);

			// Threshold compared with the nearest place's distance to decide whether the current
			// position becomes the route's start and end.
			var tempDistance = 50000.0;

			// Makes the Shown tracking event fire on the first appearance only, while the waypoint
			// lookup below can run on every appearance until it gets a result.
			var first = true;

			Appearing += async (sender, e) => {

				if(first) {
					first = false;
					TrackingHelper.TrackEvent("GeneratedRoute", "Page", "Shown", null, route.generated_survey_places.AsNotNull().Count());
				}

				// Waypoints are cached on the route, so a later appearance skips the request; if
				// the call returned null, it is tried again next time.
				if(route.waypoints == null) {

					try {

						// Without a valid position, or when the nearest place is at or beyond
						// tempDistance, all four coordinates are sent as 0.0.
						var fromLatitude = 0.0;
						var fromLongitude = 0.0;
						var toLatitude = 0.0;
						var toLongitude = 0.0;

						var orderedSurveyPlaces = route.generated_survey_places.Select(x => x.place);

						if(Compare.IsValid(App.Position)) {

							// Start and end at the current position when the nearest place is close enough.

							orderedSurveyPlaces = orderedSurveyPlaces.OrderBy(x => x.distance).ToList();
							// With no places, First() throws and the catch below ends the lookup.
							var firstPlace = orderedSurveyPlaces.First();
							if(firstPlace.distance < tempDistance) {
								fromLatitude = toLatitude = App.Position.Latitude;
								fromLongitude = toLongitude = App.Position.Longitude;
							}
						}

						// The places are sent in distance order when a valid position exists, and
						// otherwise in route order.
						route.waypoints = await App.Api.Google.WaypointsAsync(
							orderedSurveyPlaces.ToList(),
							fromLatitude,
							fromLongitude,
							toLatitude,
							toLongitude,
							"pessimistic",
							"ferries"
						);

						var type = route?.waypoints == null || !route.waypoints.is_roundtrip ? "" : " (Round-Trip)";
						var totalMiles = route?.waypoints == null ? "" : $"\n\nEst. Travel Distance: {(route.waypoints.DistanceMeters / PlaceModel.MilesToMeters).ToString("N1")} miles{type}";					
						var minutesWithTraffic = route?.waypoints == null ? "" : $"\n\nEst. Travel Time: ~{(route.waypoints.DurationSeconds / 60d).ToString("N0")} minutes{type}";

						// The figures are appended, so the header keeps its original description
						// followed by distance, time and the offer amount in currency format.
						if(headerDescriptionLabel?.Text != null) {
							headerDescriptionLabel.Text += totalMiles;
							headerDescriptionLabel.Text += minutesWithTraffic;					
							headerDescriptionLabel.Text += $"\n\nEst. Total Offer: {route.amount.ToString("C")}";
						}
					}
					catch(Exception) { }
				}
			};

			// Guards the command so repeated taps while a claim is running do not start a second
			// ClaimAll.
			var processing = false;

			claim = new CustomButton() { Text = "CLAIM ALL", HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command (async () => {
				if(processing == false) {
					processing = true;
					await ClaimAll();
					processing = false;
				}
			})};
			contentStack.Children.Add (claim);
		}

		public async Task ClaimAll()
		{
			// The page is disabled and marked busy for the whole claim and restored at the end,
			// including when the route has no places.
			IsEnabled = false;
			UI.Busy (this);

			if (route != null && route.generated_survey_places.HasItems()) {
				
				var results = await App.Api.ProcessGeneratedOffer(route, GetType().ToString());

				// A valid batch id from the response replaces the route's own, so the route
				// carries the server's batch id afterwards.
				if(results != null && Utilities.IsValid(results.generated_offer_batch_id)) {
					if(route.generated_offer_batch_id != results.generated_offer_batch_id) {
						route.generated_offer_batch_id = results.generated_offer_batch_id;
					}
				}

				var notificator = DependencyService.Get<IToastNotificator> ();
				// Counts results that came back with an assignment id; declined is the remainder,
				// e.g. 5 places with 3 ids gives 3 claimed and 2 unsuccessful.
				var successCount = results == null ? 0 : results.results.AsNotNull().Count(x => x != null && Utilities.IsValid(x.assignment_id));

				var declined = route.generated_survey_places.Count - successCount;

				// Only a full claim shows the success toast and disables the button; a partial or
				// failed claim shows an alert that lists each result without an assignment id,
				// with its place name and declined message.
				if(successCount > 0 && declined <= 0) {
					notificator.Notify(ToastNotificationType.Success, "Offer Successfully Claimed", $"Check your assignment list for changes.", TimeSpan.FromSeconds(20));
					claim.IsEnabled = false;
				}
				else {
					var message = "\n";
					message += successCount == 0 ? "" : $"{successCount} Successfully Claimed.\n\n";
					message += declined == 0 ? "" : $"{declined} Claim{(declined > 1 ? "s" : "")} {(declined > 1 ? "Were" : "Was")} Unsuccessful.\n\n";

					if(results != null && results.results.HasItems()) {

						foreach(var item in results.results) {
							if(Utilities.IsValid(item.assignment_id) == false) {
								// Results are matched to places by place id to name the location;
								// an unmatched result prints an empty name.
								var sp = route.generated_survey_places.Find(x => x.place != null && x.place._id == item.place_id);
								message += $"{sp?.place?.location_name}: {item.declined_message}\n\n";
							}
						}
					}

					await DisplayAlert("Claim Response", message, "Okay");
				}

				// results is non-null here because a successCount above zero requires it; each
				// result is paired with the offered assignment that has the same survey and place
				// ids before its status is processed.
				if(successCount > 0) {
					Helpers.Settings.WorkRequestedTime = DateTime.UtcNow;
					foreach(var result in results.results) {

						var place = route.generated_survey_places.AsNotNull().FirstOrDefault(x => x.assignment.survey_id == result.survey_id && x.assignment.place_id == result.place_id);
						var ass = place?.assignment;
						if(ass == null) continue;

						await PlaceClickUtilities.ProcessAssignmentStatus(result, ass, null);
					}

					TrackingHelper.TrackEvent("GeneratedRoute", "Offer", "Accepted", new Dictionary<string, string> { { "assignment_id", results.generated_offer_batch_id } }, successCount);

					// Places whose assignments are no longer available are dropped from both the
					// list view and the route, so another ClaimAll sends only the remaining ones.
					var newPlaces = route.generated_survey_places.AsNotNull().Where(x => x?.assignment != null && x.assignment.is_available).ToList();
					listView.ItemsSource = newPlaces.Select(x => new SurveyPlaceContext(x)).ToList();
					route.generated_survey_places = newPlaces;
				}
				else {
					TrackingHelper.TrackEvent("GeneratedRoute", "Offer", "Failed", new Dictionary<string, string> { { "assignment_id", results?.generated_offer_batch_id } }, successCount);
				}
			}

			UI.NotBusy (this);
			IsEnabled = true;
		}
	}
}
