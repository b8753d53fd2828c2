/*
 * Keeps the locally cached list of surveys, with per-user bookkeeping such as pending and revoked
 * assignments, expired-extension ids, geofence notification times and list sort choices, and
 * builds the views the screens need from it. Most read-only properties flatten surveys into places
 * or survey/place pairs, then filter them and often sort them by distance; they are marked
 * JsonIgnore and rebuilt on every access. SyncUpdates is the write path: it merges server updates
 * into a working copy, drops unpublished and revoked surveys, and stamps new assignments. It then
 * swaps the copy in, saves, syncs the calendar, fetches media, restores revision responses and
 * finally raises OnSurveysSyncedEvent. ShouldShowGeoNotification and ShowGeoNotification share
 * geo_notify_times. Several members also read the global App.Responses and App.Surveys.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Xamarin.Forms.Maps;
using Newtonsoft.Json;
using Survey.Helper;
using talraRel.Helpers;

namespace talraRel
{
	/// <summary>
	/// JsonIgnore keeps the derived properties out of JSON serialization. Each access rebuilds a
	/// new list from surveys, so reading a property twice repeats the work and returns different
	/// list instances.
	/// </summary>
	public class SurveyListModel : Model
	{
		#region Constructors

		/// <summary>
		/// DateTime.MinValue equals default(DateTime), so the timestamps read as never set. The
		/// assignment and offer lists stay null here, and the members below guard them with ?? or
		/// AsNotNull before use.
		/// </summary>
		public SurveyListModel() 
		{
			last_checked = DateTime.MinValue;
			last_updated = DateTime.MinValue;
			surveys = new ObservableCollection<SurveyModel>();
			saved_survey_media_times = new Dictionary<string, DateTime>();
			current_geofences_entered = new Dictionary<string, DateTime>();
		}

		#endregion
		#region Delegates/Events

		/// <summary>
		/// Raised at the end of SyncUpdates with the normalized, non-null update list. By then
		/// checkUpdates may carry unpublished_surveys_deleted and revoked_surveys, which the sync
		/// fills in.
		/// </summary>
		public delegate void SurveysSyncedDelegate(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null);
		/// <summary>
		/// Static, so handlers hear syncs from every SurveyListModel instance and stay attached
		/// until they are removed.
		/// </summary>
		public static event SurveysSyncedDelegate OnSurveysSyncedEvent;

		#endregion
		#region Fields

		/// <summary>
		/// May be null; ShippingAlertShown treats null the same as an empty list.
		/// </summary>
		public List<string> surveys_shipping_alert_shown;

		#endregion
		#region Properties

		/// <summary>
		/// SyncUpdates sets both timestamps together, and only when it is given a non-default
		/// checkTime.
		/// </summary>
		public DateTime last_checked { get; set; }
		public DateTime last_updated { get; set; }
		public bool updated_during_refresh { get; set; }
		public string app_version { get; set; }

		/// <summary>
		/// New assignments reported by the server that have not yet been matched to a survey in the
		/// list. SyncUpdates unions new ones in and removes those it stamps, so unmatched entries
		/// wait for a later sync.
		/// </summary>
		public List<AssignmentSummaryModel> pending_new_assignments { get; set; }
		/// <summary>
		/// Grows across syncs through a Union with StrictComparer; nothing in this class removes
		/// entries from it.
		/// </summary>
		public List<AssignmentSummaryModel> revoked_assignments { get; set; }
		public List<AssignmentSummaryModel> manually_revoked_assignments { get; set; }
		/// <summary>
		/// Static, so all instances share it, and Json.NET leaves static members out of an
		/// instance's JSON by default.
		/// </summary>
		public static List<Tuple<string, string>> expired_survey_places { get; set; }
		public List<AssignmentOfferSummaryModel> active_offers { get; set; }
		public List<AssignmentOfferSummaryModel> request_clusters { get; set; }
		public Dictionary<string, DateTime> saved_survey_media_times { get; set; }
		public Dictionary<string, DateTime> current_geofences_entered { get; set; }
		public List<string> expired_assignment_notifications { get; set; }
		/// <summary>
		/// Assignment ids; AddExpiredExtension keeps the list free of duplicates, and
		/// extension_denied_survey_places filters places by it.
		/// </summary>
		public List<string> pending_expired_extensions { get; set; }

		public ObservableCollection<SurveyModel> surveys { get; set; }
		public List<SurveyCategoryDescriptionModel> category_descriptions { get; set; }
		public double latitude { get; set; }
		public double longitude { get; set; }
		/// <summary>
		/// The radius in miles that NearbyJobsAvailable uses for places other than the queried one.
		/// </summary>
		public double msa_radius_miles { get; set; }

		public Dictionary<string, List<AssignmentBonusModel>> assignment_bonuses { get; set; }
		
		/// <summary>
		/// Keys are "surveyId.placeId" and values are the UTC time of the last local notification.
		/// ShowGeoNotification writes it only on Android and prunes entries older than seven days.
		/// </summary>
		public Dictionary<string, DateTime> geo_notify_times { get; set; } = new Dictionary<string, DateTime>();
		/// <summary>
		/// GetCombinedSurveyGroups looks sorts up by the upper-cased category name, so an entry
		/// stored under any other casing is never found and the group falls back to name order.
		/// </summary>
		public Dictionary<string, ProjectsListSort> projects_sorts { get; set; } = new Dictionary<string, ProjectsListSort>();
		public Dictionary<string, SurveyPlaceSort> requests_sorts { get; set; } = new Dictionary<string, SurveyPlaceSort>();
		public Dictionary<string, SurveyPlaceSort> assignments_sorts { get; set; } = new Dictionary<string, SurveyPlaceSort>();

		/// <summary>
		/// Builds the whole id list only to test whether it is non-empty. It has no setter and no
		/// JsonIgnore, so it appears in JSON output but is always recomputed from surveys.
		/// </summary>
		public bool is_updates_needed {
			get {
				return surveys_needing_updates.HasItems();
			}
		}

		public List<string> surveys_needing_updates {
			get {
				return surveys.AsNotNull().Where(x => x != null && x.update_available).Select(x => x._id).ToList();
			}
		}

		/// <summary>
		/// Returns surveys followed by any response surveys whose _id is not already among them; a
		/// survey entry always wins over a response with the same id. When several responses share
		/// an id, First takes the earliest. Example: surveys {A,B} and responses {B,C,C} give A, B
		/// and the first C response.
		/// </summary>
		[JsonIgnore]
		public List<SurveyModel> combined_surveys {
			get {
				var ret = surveys.AsNotNull().ToList();
				if (App.Responses != null && App.Responses.responses.HasItems()) {
					var retSurveyIds = ret.Select(x => x._id);
					var responseSurveyIds = App.Responses.responses.Select(x => x._id).Distinct().ToList().Except(retSurveyIds).ToList();
					ret.AddRange(responseSurveyIds.Select(x => App.Responses.responses.First(y => x == y._id)).ToList());
				}
				return ret;
			}
		}

		/// <summary>
		/// Goes through combined_surveys, so a survey known only from a response also counts.
		/// </summary>
		[JsonIgnore]
		public bool has_assignments {
			get {
				return combined_surveys.Any(x => x != null && x.has_assignment);
			}
		}

		/// <summary>
		/// DistinctBy keeps the first copy in survey order, so a place offered by two surveys
		/// appears once, taken from the earlier survey.
		/// </summary>
		[JsonIgnore]
		public List<PlaceModel> recommended_places {
			get {
				return surveys.AsNotNull()
							  .SelectMany(x => x.available_places.AsNotNull())
							  .Where(x => x.is_recommended)
							  .DistinctBy(x => x._id)
							  .ToList();
			}
		}

		/// <summary>
		/// Unlike recommended_places, this does not deduplicate: a place in two surveys yields two
		/// pairs. is_parent is true when the place has assignment slots.
		/// </summary>
		[JsonIgnore]
		public List<SurveyPlace> recommended_survey_places {
			get {
				var ret = surveys.AsNotNull()
								 .Where(x => x.recommended_and_unassigned_places.HasItems())
								 .SelectMany(x => x.recommended_and_unassigned_places.Select(y => new SurveyPlace() {
								 	survey = x,
								 	place = y,
								 	is_parent = y != null && y.assignment_slots.HasItems()
								 }))
								 .ToList();
				ret.Sort(new SurveyPlace.DistanceComparer());
				return ret;
			}
		}
		
		/// <summary>
		/// Sorting by distance before GroupBy matters. LINQ keeps element order inside each group
		/// and orders groups by first appearance, so groups come out nearest-first and each group
		/// is distance-sorted. Places with a null distance sort ahead of all others.
		/// </summary>
		[JsonIgnore]
		public List<Grouping<string, SurveyPlace>> recommended_survey_place_groups {
			get {
				return surveys.AsNotNull()
								 .Where(x => x.recommended_and_unassigned_places.HasItems())
								 .SelectMany(x => x.recommended_and_unassigned_places.Select(y => new SurveyPlace() {
								 	survey = x,
								 	place = y,
								 	is_parent = y != null && y.assignment_slots.HasItems()
								 }))
								 .OrderBy(surveyPlace => surveyPlace.place?.distance).GroupBy(surveyPlace => surveyPlace.place?.recommended_category_pretty)
								 .Select(spGroup => new Grouping<string, SurveyPlace>(spGroup.Key, spGroup, RecommendedCategories.GetDescriptionForPrettyCategory(spGroup.Key)))
								 .ToList();
			}
		}

		/// <summary>
		/// Pairs every place whose assignment id appears in pending_expired_extensions, then sorts
		/// the pairs by distance.
		/// </summary>
		[JsonIgnore]
		public List<SurveyPlace> extension_denied_survey_places {
			get {
				var ret = surveys.AsNotNull()
								 .SelectMany(x => x.places.AsNotNull().Where(y => pending_expired_extensions.AsNotNull().Contains(y.assignment_non_null._id)).Select(y => new SurveyPlace() {
								 	survey = x,
								 	place = y,
								 	is_parent = y != null && y.assignment_slots.HasItems()
								 }))
								 .ToList();
				ret.Sort(new SurveyPlace.DistanceComparer());
				return ret;
			}
		}

		/// <summary>
		/// Tests only the place's single assignment_non_null. In contrast,
		/// confirmation_requested_assignments scans every assignment on the place.
		/// </summary>
		[JsonIgnore]
		public List<SurveyPlace> confirmation_requested_survey_places {
			get {
				var ret = surveys.AsNotNull()
								 .SelectMany(x => x.places.AsNotNull().Where(y => y.assignment_non_null.is_awaiting_confirmation).Select(y => new SurveyPlace() {
								 	survey = x,
								 	place = y,
								 	is_parent = y != null && y.assignment_slots.HasItems()
								 }))
								 .ToList();
				ret.Sort(new SurveyPlace.DistanceComparer());
				return ret;
			}
		}

		/// <summary>
		/// A place holding several assignments that await confirmation contributes each of them.
		/// </summary>
		[JsonIgnore]
		public List<AssignmentModel> confirmation_requested_assignments {
			get {
				return surveys.AsNotNull()
							  .SelectMany(x => x.places.AsNotNull())
							  .SelectMany(x => x.assignments.AsNotNull().Where(y => y.is_awaiting_confirmation))
							  .ToList();
			}
		}

		/// <summary>
		/// Built only from each survey's requested_places, sorted nearest first.
		/// </summary>
		[JsonIgnore]
		public List<SurveyPlace> requested_survey_places {
			get {
				var ret = surveys.AsNotNull()
								 .Where(x => x.requested_places.HasItems())
								 .SelectMany(x => x.requested_places.Select(y => new SurveyPlace() {
								 	survey = x,
								 	place = y,
								 	is_parent = y != null && y.assignment_slots.HasItems()
								 }))
								 .ToList();
				ret.Sort(new SurveyPlace.DistanceComparer());
				return ret;
			}
		}

		/// <summary>
		/// Merges three sources. The first is assigned places without an active response from
		/// geo-notify surveys. The second is assigned places from surveys needing silent geo
		/// validation. The third is every place of geo-required linear surveys, assigned or not.
		/// </summary>
		[JsonIgnore]
		public ObservableCollection<PlaceModel> nearby_places {
			get {
				var places = new List<PlaceModel>();
				places.AddRange(surveys.AsNotNull()
									   .Where(x => x.places.HasItems() && x.is_geo_notify)
									   .SelectMany(x => x.non_active_response_places).Where(x => x.assignment_non_null.is_assigned));
				places.AddRange(surveys.AsNotNull()
									   .Where(x => x.places.HasItems() && x.silent_geo_validation_required)
									   .SelectMany(x => x.places)
									   .Where(p => p.assignment_non_null.is_assigned));
				places.AddRange(surveys.AsNotNull()
									   .Where(x => x.places.HasItems() && x.geo_required && x.is_linear)
									   .SelectMany(x => x.places));
				// Sorting by distance from App.Position and then by larger radius first means
				// DistinctBy keeps the nearest, widest copy of a duplicated id. Example: the same
				// id at equal distance with radius 100 and 200 keeps the 200 copy.
				var ret = new ObservableCollection<PlaceModel>(places.OrderBy(z => PlaceModel.FlatEarth(App.Position, z)).ThenByDescending(p => p.radius).DistinctBy(p => p._id));
				return ret;
			}
		}

		[JsonIgnore]
		public List<SurveyPlace> survey_places {
			get {
				return surveys.AsNotNull().Where(x => !x.is_geo_hidden).SelectMany(x => x.survey_places).ToList();
			}
		}

		/// <summary>
		/// The returned model holds the same surveys collection instance, not a copy, so changes
		/// through either one are visible in the other.
		/// </summary>
		[JsonIgnore]
		public SurveysGetModel as_surveys_get {
			get {
				return new SurveysGetModel() {
					surveys = this.surveys,
					category_descriptions = this.category_descriptions,
					latitude = this.latitude,
					longitude = this.longitude,
				};
			}
		}

		/// <summary>
		/// Flattens assignments across all surveys; SyncUpdates filters this list with
		/// should_sync_calendar for the calendar sync.
		/// </summary>
		[JsonIgnore]
		public List<AssignmentModel> assignments {
			get {
				return surveys.AsNotNull()
							  .Where(x => x != null)
							  .SelectMany(x => x.assignments)
							  .ToList();
			}
		}

		/// <summary>
		/// Uses assignments_and_requests, so a survey with only a request counts as assigned here.
		/// </summary>
		[JsonIgnore]
		public List<SurveyModel> assigned_surveys {
			get {
				return surveys.AsNotNull().Where(x => x != null && x.assignments_and_requests.HasItems()).ToList();
			}
		}

		[JsonIgnore]
		public List<PlaceModel> assigned_places {
			get {
				return surveys.AsNotNull().Where(x => x != null && !x.is_geo_hidden && x.places.HasItems()).SelectMany(x => x.places.Where(y => y != null && y.is_assigned)).ToList();
			}
		}

		[JsonIgnore]
		public List<AssignmentOfferSummaryModel> ActiveOffers {
			get {
				return active_offers.AsNotNull().ToList();
			}
		}

		/// <summary>
		/// Keeps a cluster only while its end_time is strictly later than the current UTC time; an
		/// end_time equal to now is dropped.
		/// </summary>
		[JsonIgnore]
		public List<AssignmentOfferSummaryModel> ActiveRequestClusters {
			get {
				return request_clusters.AsNotNull().Where(x => x != null && x.end_time.CompareTo(DateTime.UtcNow) > 0).ToList();
			}
		}

		#endregion
		#region Methods

		/// <summary>
		/// Drops geo-hidden and learning-center-only surveys, orders by title, and groups by
		/// custom_category. Groups are ordered by upper-cased key and then re-ordered by their
		/// description's sort_key; OrderBy is stable, so ties keep alphabetical order. Descriptions
		/// come from App.Surveys rather than this instance. A missing description yields an empty
		/// model, so its default sort_key is used.
		/// </summary>
		public ObservableCollection<Grouping<ProjectsHeaderModel, SurveyModel>> GetCombinedSurveyGroups(Dictionary<string, ProjectsListSort> sorts) {
			var surveys = combined_surveys;
			var categories = App.Surveys.category_descriptions;
			
			var ret = new ObservableCollection<Grouping<ProjectsHeaderModel, SurveyModel>>(surveys.Where(survey => !survey.is_geo_hidden && !survey.is_learning_center_exclusive)
																							      .OrderBy(survey => survey.title)
															 								      .GroupBy(survey => survey.custom_category)
															 								      .OrderBy(surveyGroup => surveyGroup.Key.ToUpper())
															 								      .Select(surveyGroup => new Grouping<ProjectsHeaderModel, SurveyModel>(new ProjectsHeaderModel() {
															 								      	title = surveyGroup.Key.ToUpper(),
															 								      	description = App.Surveys.GetCategoryDescriptionModel(surveyGroup.Key),
															 								      	count = surveyGroup.Count(),
															 								      	sort = sorts.ContainsKey(surveyGroup.Key.ToUpper()) ? sorts[surveyGroup.Key.ToUpper()] : ProjectsListSort.name,
															 								      }, GetSortedGrouping(surveyGroup, sorts), GetCategoryDescription(surveyGroup.Key)))
															 								      .ToList()
                                                                .OrderBy(x => x.Key.description.sort_key));
			// The group titled FAQ in any casing is moved last, whatever its sort_key.
			var last = ret.FirstOrDefault(x => x.Key.title.ToLower() == "faq");
			if (last != null) {
				ret.Move(ret.IndexOf(last), ret.Count - 1);
			}
			return ret;
		}

		/// <summary>
		/// places_available orders by available place count, descending. Any other non-name value
		/// falls through to reward_cents, descending. Example: rewards 500, 1200 and 800 give 1200,
		/// 800, 500.
		/// </summary>
		private IEnumerable<SurveyModel> GetSortedGrouping(IGrouping<string, SurveyModel> group, Dictionary<string, ProjectsListSort> sorts) {
			// With no sort entry, or with name, the group keeps its title order from the earlier
			// OrderBy.
			if (!sorts.HasItems() || !sorts.ContainsKey(group.Key.ToUpper()) || sorts[group.Key.ToUpper()] == ProjectsListSort.name) {
				return group;
			}
			if (sorts[group.Key.ToUpper()] == ProjectsListSort.places_available) {
				return group.OrderByDescending(x => x.available_places.Count);
			}
			return group.OrderByDescending(x => x.reward_cents);
		}
		
		/// <summary>
		/// Returns one entry per place id across combined surveys, after dropping geo-hidden
		/// surveys and surveys without places. claimingOnly keeps only surveys that require a claim
		/// but not a request, and recommendedOnly keeps only recommended places.
		/// </summary>
		public List<CombinedPlaceModel> GetCombinedPlaces(bool claimingOnly = false, bool recommendedOnly = false) {
			var surveys = combined_surveys;
			surveys = surveys.AsNotNull().Where(x => !x.is_geo_hidden && x.places.HasItems()).ToList();
			if (claimingOnly) {
				surveys = surveys.Where(x => x.is_claim_required && !x.is_request_required).ToList();
			}
			// A side effect on the shared place objects: each place of every kept survey gets the
			// survey's reward in dollars. Example: reward_cents 1250 becomes 12.5. The reward
			// fallback below reads these fields.
			surveys.ForEach(x => {
				x.places.ForEach(y => {
					y.survey_reward = x.reward_cents / 100.0;
					y.survey_reward_min = x.reward_range_min / 100.0;
				});
			});
			var places = surveys.SelectMany(x => x.places.AsNotNull());
			if (recommendedOnly) {
				places = places.Where(x => x.is_recommended).ToList();
			}
			// Grouping after the distance order makes group.First() the nearest copy of each place
			// id, and store_image_url, place and survey are all taken from it.
			var groupedPlaces = places.OrderBy(x => x.distance).GroupBy(x => x._id);
			var ret = new List<CombinedPlaceModel>();
			foreach (var group in groupedPlaces) {
				// A copy without slots counts as one job, and a copy with slots counts each slot.
				// Example: one plain copy plus one copy with three slots gives 4.
				var item = new CombinedPlaceModel() {
					store_image_url = group.First().store_image_url,
					available_jobs = group.Where(x => !x.assignment_slots.HasItems()).Count() + group.Where(x => x.assignment_slots.HasItems()).SelectMany(x => x.assignment_slots).Count(),
					reward = group.Sum(x => {
						if (x.assignment_slots != null && x.assignment_slots.Count > 1) {
							return x.assignment_slots.Sum(a => a.default_payout);
						}
						if (x.assignment_non_null.amount > 0) {
							return x.assignment_non_null.amount;
						}
						if (x.reward_cents > 0) {
							return x.reward_cents / 100.0;
						}
						if (x.survey_reward > 0) {
							return x.survey_reward;
						}
						if (x.survey_reward_min > 0) {
							return x.survey_reward_min;
						}
						return 0.0;
					}),
					place = group.FirstOrDefault(),
					survey = group.First().assignment_non_null.assignment_survey,
				};
				ret.Add(item);
			}
			return ret;
		}

		/// <summary>
		/// The order of steps matters. Responses are re-pointed, updates merged, and unpublished
		/// and revoked surveys dropped. Assignments are stamped before the collection swap and
		/// Save, and the event fires last. Passing the default checkTime leaves the timestamps
		/// alone and always clears update_available on updated surveys.
		/// </summary>
		public async Task SyncUpdates(List<SurveyModel> updates, CheckUpdatesModel checkUpdates = null, DateTime checkTime = default(DateTime), bool preventMediaDownload = false) {
			Log.DebugWrite("SurveyListModel.SyncUpdates()-> Started");
			App.NewAssignmentsAvailable = false;
			App.NewProjectsListAvailable = false;
			updates = updates.AsNotNull().ToList();
			if (checkUpdates?.default_app_settings != null) {
				Settings.ShowStoreViewClaim = checkUpdates.default_app_settings.enable_store_view_claim;
				Settings.ShowStoreViewRecommended = checkUpdates.default_app_settings.enable_store_view_recommended;
				Settings.ShowStoreViewAll = checkUpdates.default_app_settings.enable_store_view_all;
				Settings.EnableFavoriteStores = checkUpdates.default_app_settings.enable_favorite_stores;
			}
			if (checkTime != default(DateTime)) {
				last_checked = checkTime;
				last_updated = checkTime;
			}
			var updatedIds = new List<string>();
			var addedIds = new List<string>();
			var removedIds = new List<string>();
			// All merging works on this copy. surveys is replaced only once it is complete, so
			// observers of the collection see a single swap.
			var allSurveys = new List<SurveyModel>(this.surveys);
			var all_updates = updates.AsNotNull().Where(x => x != null && x.places.HasItems()).SelectMany(x => x.places).Where(x => x != null && x.assignments.HasItems()).SelectMany(x => x.assignments);

			// An active non-revision response tied to an updated assignment receives the new
			// assignment object, so the in-progress response reflects the server changes.
			if (all_updates.HasItems() && App.Responses != null && App.Responses.active_responses.HasItems()) {
				var assignmentIds = all_updates.Where(x => x != null && !string.IsNullOrEmpty(x._id)).Select(x => x._id).Distinct();
				foreach (var responseAssignmentUpdate in App.Responses.active_responses.Where(x => x.place != null && assignmentIds.Contains(x.place.assignment_non_null._id) && !x.is_revision)) {
					var foundMatchingUpdateAssignment = all_updates.FirstOrDefault(x => x != null && responseAssignmentUpdate.place.assignment_non_null._id == x._id);
					if (foundMatchingUpdateAssignment != null) {
						responseAssignmentUpdate.place.active_assignment = foundMatchingUpdateAssignment;
					}
				}
			}

			if (updates.HasItems()) {
				foreach (var update in updates) {
					var index = allSurveys.FindIndex(delegate(SurveyModel x) {
						return x._id == update._id;
					});
					if (index >= 0) {
						var origSurvey = allSurveys[index];
						// Called with the old survey before the replacement takes its slot in the
						// list.
						update.MigrateFrom(origSurvey);
						// Example: with checkTime at 10:00, a request stamped 10:05 keeps the
						// flag, while one stamped 9:55 clears it.
						if (checkTime != default(DateTime) && update.update_request_time_now != default(DateTime) && DateTime.Compare(update.update_request_time_now, checkTime) > 0) {
							// Active request received after we made an update check request, so leave flag in place
						} else {
							update.update_available = false;
							update.update_request_time_now = default(DateTime);
						}

						allSurveys[index] = update;
						updatedIds.Add(update._id);
					} else {
						// A new survey is stamped as new. Its assigned places are also stamped
						// when they have no last response time and no local response matches them.
						update.new_timestamp = DateTime.UtcNow;
						allSurveys.Add(update);
						addedIds.Add(update._id);
						if (update.places.HasItems()) {
							foreach (var place in update.places) {
								if (place != null && place.is_assigned) {
									var existing_response_time = place.last_response_time;
									if (existing_response_time == default(DateTime) && App.Responses != null && !App.Responses.Contains(update, place, place.assignment_non_null)) {
										place.new_timestamp = DateTime.UtcNow;
									}
								}
							}
						}
					}
					if (API.PendingNewSurveyIds.HasItems()) {
						// Survey has shown up on the next check, so we can remove from the pending queue if it's there
						API.PendingNewSurveyIds.Remove(update._id);
					}
				}
			}

			if (checkUpdates != null && checkUpdates.revoked_assignments != null) {
				revoked_assignments = revoked_assignments ?? new List<AssignmentSummaryModel>();
				// StrictComparer decides which summaries count as duplicates, so only new ones are
				// appended.
				revoked_assignments = revoked_assignments.Union(checkUpdates.revoked_assignments, new AssignmentSummaryModel.StrictComparer()).ToList();
			}
			if (checkUpdates != null && checkUpdates.unpublished_surveys.HasItems()) {
				// A survey is removed only when App.Responses is loaded and holds no response for
				// it; with App.Responses null, nothing is removed. The deleted list is created on
				// the first removal, but it records only surveys where the user had an assigned or
				// requested place.
				foreach (var removal in checkUpdates.unpublished_surveys) {
					var index = allSurveys.FindIndex(delegate(SurveyModel x) {
						return x._id == removal.survey_id;
					});
					if (index >= 0) {
						var origSurvey = allSurveys[index];
						if (App.Responses != null && !App.Responses.Contains(origSurvey)) {
							allSurveys.RemoveAt(index);
							removedIds.Add(removal.survey_id);
							checkUpdates.unpublished_surveys_deleted = checkUpdates.unpublished_surveys_deleted ?? new List<SurveySummaryModel>();
							if (origSurvey.places.AsNotNull().Any(x => x.assignment_non_null.is_assigned || x.assignment_non_null.is_requested)) {
								checkUpdates.unpublished_surveys_deleted.Add(removal);
							}
						}
					}
				}
			}

			var count = 0;
			var revokedIds = new List<string>();
			// Revoked surveys are removed even when they have responses. Their summaries are
			// stored on checkUpdates first so that event handlers can see them.
			if (checkUpdates != null && checkUpdates.revoked_survey_ids.HasItems() && allSurveys.HasItems()) {
				var removed = allSurveys.Where(x => checkUpdates.revoked_survey_ids.Contains(x._id)).ToList();
				revokedIds = removed.Select(x => x._id).ToList();
				checkUpdates.revoked_surveys = removed.Select(x => (SurveySummaryModel) x).ToList();
				allSurveys.RemoveAll(x => checkUpdates.revoked_survey_ids.Contains(x._id));
			}

			// Matching uses survey_id and place_id. A matched place, or a survey without places,
			// is stamped with new_timestamp and counted. An entry whose survey is missing stays
			// pending for a later sync.
			if (checkUpdates != null && checkUpdates.new_assignments.HasItems()) {
				pending_new_assignments = pending_new_assignments ?? new List<AssignmentSummaryModel>();
				pending_new_assignments = pending_new_assignments.Union(checkUpdates.new_assignments, new AssignmentSummaryModel.StrictComparer()).ToList();
				var notifiedAssignments = new List<AssignmentSummaryModel>();
				foreach (var newAssignment in pending_new_assignments) {
					var survey = allSurveys.FirstOrDefault(x => x._id == newAssignment.survey_id);
					if (survey != null) {
						if (survey.places.HasItems()) {
							var place = survey.places.FirstOrDefault(x => x._id == newAssignment.place_id);
							if (place != null) {
								place.new_timestamp = DateTime.UtcNow;
								notifiedAssignments.Add(newAssignment);
								count++;
							}
						} else {
							survey.new_timestamp = DateTime.UtcNow;
							notifiedAssignments.Add(newAssignment);
							count++;
						}
					}
				}
				// notifiedAssignments holds the same instances that are in
				// pending_new_assignments, so Contains matches them even without custom equality.
				pending_new_assignments.RemoveAll(x => notifiedAssignments.Contains(x));
			}

			Log.DebugWrite("SurveyListModel.SyncUpdates()-> Finished, Updated ({0}): {1}, Added({2}): {3}, Removed({4}): {5}, Notified: {6}, Survey Revoked ({7}): [{8}]", updatedIds.AsNotNull().Count(), string.Format("[{0}]", string.Join(", ", updatedIds)), addedIds.Count(), string.Format("[{0}]", string.Join(", ", addedIds)), removedIds.Count(), string.Format("[{0}]", string.Join(", ", removedIds)), count, revokedIds.Count(), string.Format("[{0}]", string.Join(", ", revokedIds)));
			if (updatedIds.HasItems()) {
				// Keeps at most 20 ids, each used as both key and value; repeated ids collapse
				// into one entry.
				var firstTenEventProperties = new Dictionary<string, string>();
				foreach (var u in updatedIds) {
					if (firstTenEventProperties.Count < 20) {
						firstTenEventProperties[u] = u;
					}
				}
				TrackingHelper.TrackEvent("surveys_sync_update", firstTenEventProperties);
			}
			if (addedIds.HasItems()) {				
				var firstTenEventProperties = new Dictionary<string, string>();
				foreach (var add in addedIds) {
					if (firstTenEventProperties.Count < 20) {
						firstTenEventProperties[add] = add;
					}
				}
				TrackingHelper.TrackEvent("surveys_sync_added", firstTenEventProperties);
			}
			if (removedIds.HasItems()) {
				var firstTenEventProperties = new Dictionary<string, string>();
				foreach (var add in removedIds) {
					if (firstTenEventProperties.Count < 20) {
						firstTenEventProperties[add] = add;
					}
				}
				TrackingHelper.TrackEvent("surveys_sync_removed", firstTenEventProperties);
			}
			// revoked_assignments is the cumulative list, so its count covers all syncs and not
			// just this one.
			TrackingHelper.TrackEvent("surveys_sync", 
				new Dictionary<string, string> {
					{ "updated", updatedIds.AsNotNull().Count().ToString() },
					{ "added", addedIds.AsNotNull().Count().ToString() },
					{ "removed", removedIds.AsNotNull().Count().ToString() },
					{ "marked_new", count.ToString() },
					{ "revoked_assignments", revoked_assignments.AsNotNull().Count().ToString() }
				});

			this.surveys = new ObservableCollection<SurveyModel>(allSurveys);

			// Runs after the swap, so the saved state includes the merged list.
			await Save(true, false, null, "sync_updates");

			// Loads the calendar lookup only when it is not already in memory.
			App.CalendarLookup = App.CalendarLookup ?? await Load<CalendarEventLookupModel>(false);
			if (App.CalendarLookup.calendar_sync_enabled) {
				var assignments = this.assignments.Where(x => x.should_sync_calendar).ToList();
				if (assignments.HasItems()) {
					await App.CalendarLookup.SyncCalendarEvents(assignments);
				}
			}

			if (!preventMediaDownload) {
				HtmlCacheUtilities.SaveSurveyMedia(this);
			}

			// Loads responses and the API if they are missing, then restores only the revision
			// responses not already held locally.
			if (checkUpdates != null && checkUpdates.revision_request_ids.HasItems()) {
				App.Responses = App.Responses ?? await Load<ResponseListModel>(true);
				App.Api = App.Api ?? new API();
				var responsesRequest = checkUpdates.revision_request_ids.Where(x => !App.Responses.ContainsResponseById(x)).ToList();
				if (responsesRequest.HasItems()) {
					await App.Api.RestoreResponses(responsesRequest, true);
				}
			}

			// Each setting becomes true only when its token is in the list. A null or empty list
			// leaves all four settings unchanged.
			if (checkUpdates != null && checkUpdates.same_store_notices != null && checkUpdates.same_store_notices.HasItems()) {
				Settings.ShowSameStoreNoticeAtClaimTime = checkUpdates.same_store_notices.AsNotNull().Contains("claim_time");
				Settings.ShowSameStoreNoticeAtStartResponse = checkUpdates.same_store_notices.AsNotNull().Contains("response_start");
				Settings.ShowSameStoreNoticeDuringResponse = checkUpdates.same_store_notices.AsNotNull().Contains("during_response");
				Settings.ShowSameStoreNoticeAtCompleteResponse = checkUpdates.same_store_notices.AsNotNull().Contains("response_complete");
			}

			OnSurveysSyncedEvent?.Invoke(updates, checkUpdates);
		}

		/// <summary>
		/// Sums reward cents and counts per place id across combined surveys. A survey with a
		/// single place and no places list contributes that place. Otherwise it contributes its
		/// places plus places of its own active responses that it does not already list. Example:
		/// place P in two surveys worth 500 and 300 cents totals 800.
		/// </summary>
		public Dictionary<string, PlaceCountsModel> GetTotalRewardAndCountsForPlaces(bool aggregateSlotReward = true) {
			var ret = new Dictionary<string, PlaceCountsModel>();
			var active_responses = App.Responses?.active_responses;
			if (surveys != null) {
				combined_surveys.Where(x => x.places.HasItems() || x.place != null).ToList().ForEach(x => {
					if (x.place != null && !x.places.HasItems() && x.place._id != null) {
						if (!ret.ContainsKey(x.place._id)) {
							ret.Add(x.place._id, new PlaceCountsModel(x.PlaceRewardCents(x.place, aggregateSlotReward), x.PlaceCount(x.place, aggregateSlotReward)));
						} else {
							ret[x.place._id].RewardCents += x.PlaceRewardCents(x.place, aggregateSlotReward);
							ret[x.place._id].PlaceCount += x.PlaceCount(x.place, aggregateSlotReward);
						}
					} else {
						x.places.Where(y => y._id != null).ToList().ForEach(y => {
							if (!ret.ContainsKey(y._id)) {
								ret.Add(y._id, new PlaceCountsModel(x.PlaceRewardCents(y, aggregateSlotReward), x.PlaceCount(y, aggregateSlotReward)));
							} else {
								ret[y._id].RewardCents += x.PlaceRewardCents(y, aggregateSlotReward);
								ret[y._id].PlaceCount += x.PlaceCount(y, aggregateSlotReward);
							}
						});
						if (active_responses.HasItems()) {
							foreach (var survey in active_responses.Where(y => y._id == x._id)) {
								if (survey.place?._id != null && !x.places.Any(y => y._id == survey.place._id)) {
									if (!ret.ContainsKey(survey.place._id)) {
										ret.Add(survey.place._id, new PlaceCountsModel(survey.PlaceRewardCents(survey.place, aggregateSlotReward), survey.PlaceCount(survey.place, aggregateSlotReward)));
									} else {
										ret[survey.place._id].RewardCents += survey.PlaceRewardCents(survey.place, aggregateSlotReward);
										ret[survey.place._id].PlaceCount += survey.PlaceCount(survey.place, aggregateSlotReward);
									}
								}
							}
						}
					}
				});
			}
			return ret;
		}

		/// <summary>
		/// Creates the list if it is missing; returns false for a null place or an invalid
		/// assignment id. This method only reads the list and never adds to it.
		/// </summary>
		public bool NotifiedOfAssignmentExpiration(PlaceModel place) {
			this.expired_assignment_notifications = this.expired_assignment_notifications ?? new List<string>();
			if (place == null || !place.assignment_non_null._id.IsValid()) {
				return false;
			}
			return this.expired_assignment_notifications.Any(x => x == place.assignment_non_null._id);
		}

		/// <summary>
		/// Returns true only when the id was newly added, so a caller can act once per assignment.
		/// </summary>
		public bool AddExpiredExtension(string assignment_id) {
			this.pending_expired_extensions = this.pending_expired_extensions ?? new List<string>();
			if (pending_expired_extensions.Contains(assignment_id)) {
				return false;
			}
			pending_expired_extensions.Add(assignment_id);
			return true;
		}

		public bool ShippingAlertShown(string survey_id) {
			if (!surveys_shipping_alert_shown.HasItems()) {
				return false;
			}
			return surveys_shipping_alert_shown.Contains(survey_id);
		}

		/// <summary>
		/// Returns the pair without an assignment_slot, or null when the survey or the place is not
		/// found.
		/// </summary>
		public SurveyPlace GetSurveyPlace(string survey_id, string place_id) {
			if (!surveys.HasItems()) {
				return null;
			}
			var survey = surveys.AsNotNull().FirstOrDefault(x => x._id == survey_id);
			if (survey == null) {
				return null;
			}
			var place = survey.places.AsNotNull().FirstOrDefault(x => x._id == place_id);
			if (place == null) {
				return null;
			}
			return new SurveyPlace() {
				survey = survey,
				place = place
			};
		}

		/// <summary>
		/// With no user, a fixed default maximum distance applies.
		/// </summary>
		public List<SurveyPlace> GetSuggestedPlaces(Position position, int count, List<string> survey_ids = null) {
			var maxMeters = App.User != null ? App.User.preferred_travel_distance_meters : 40233.6;
			var ret = surveys.AsNotNull()
						     .Where(x => x != null && x.has_places && (!survey_ids.HasItems() || survey_ids.Contains(x._id)))
						     .SelectMany(x => x.places.AsNotNull().Where(y => y != null && y.ShouldRecommend(x)).Select(y => new SurveyPlace() { survey = x, place = y }).ToList())
						     .ToList();
			if (Compare.IsValid(position)) {
				// The results are sorted nearest-first, so taking count and then filtering keeps
				// the same items as filtering first. Example: count 5 and distances 1 km, 2 km, 50
				// km give two results. Each kept pair gets a distance title.
				ret = ret.OrderBy(x => PlaceModel.FlatEarth(position, x.place)).ThenByDescending(x => x.place.radius).Take(count).Where(x => PlaceModel.FlatEarth(position, x.place) < maxMeters).ToList();
				foreach (var survey in ret) {
					var miles = Utilities.MilesToDistanceString(Utilities.MetersToMiles(PlaceModel.FlatEarth(position, survey.place)));
					survey.custom_title = string.Format("{0} from your other location.", miles);
				}
				return ret;
			}
			// Without a valid position there is no distance filter or title, and the order follows
			// the survey list.
			return ret.Take(count).ToList();
		}

		public bool Contains(string survey_id) {
			return surveys.HasItems() ? surveys.Any(x => x != null && x._id == survey_id) : false;
		}

		public SurveyModel Get(string survey_id){
			return surveys.FirstOrDefault(x => x != null && x._id == survey_id);
		}

		public AssignmentModel GetAssignment(string assignment_id) {
			if (!assignment_id.IsValid()) {
				return null;
			}
			// An invalid id returns null before any survey is searched.
			return GetAssignmentSurveyPlace(assignment_id)?.place?.assignment_non_null;
		}

		/// <summary>
		/// The matching survey's GetAssignmentPlace runs twice, once to find the survey and once to
		/// get the place. The slot may be null even when a pair is returned.
		/// </summary>
		public SurveyPlace GetAssignmentSurveyPlace(string assignment_id) {
			var survey = surveys.AsNotNull().FirstOrDefault(x => x != null && x.GetAssignmentPlace(assignment_id) != null);
			var place = survey?.GetAssignmentPlace(assignment_id);
			var slot = place?.GetAssignmentSlot(assignment_id);
			if (survey != null && place != null) {
				return new SurveyPlace() { survey = survey, place = place, assignment_slot = slot };
			}
			return null;
		}

		/// <summary>
		/// Returns "" when no descriptions exist or none match. A matching entry with a null
		/// description returns null.
		/// </summary>
		public string GetCategoryDescription(string category_name) {
			if (!category_descriptions.HasItems()) {
				return "";
			}
			var category_description = "";
			if (category_descriptions.Any(x => x.name == category_name)) {
				category_description = category_descriptions.FirstOrDefault(x => x.name == category_name)?.description;
			}
			return category_description;
		}

		/// <summary>
		/// Returns an empty model instead of null, so callers such as GetCombinedSurveyGroups can
		/// read sort_key without null checks.
		/// </summary>
		public SurveyCategoryDescriptionModel GetCategoryDescriptionModel(string category_name)
		{
			if (!category_descriptions.HasItems())
			{
				return new SurveyCategoryDescriptionModel();
			}
			else if (category_descriptions.Any(x => x.name == category_name))
			{
				
				return category_descriptions.FirstOrDefault(x => x.name == category_name);
			}
			else
			{
				return new SurveyCategoryDescriptionModel();
			}

		}

		/// <summary>
		/// Returns false when no survey is visible with geo-notify set. It also returns false when
		/// any never-notified survey's own geo_notify_times list holds the place more times than
		/// its geo_notify_count. After these checks iOS always shows the notification, while other
		/// platforms apply a per-key delay.
		/// </summary>
		public bool ShouldShowGeoNotification(List<SurveyModel> surveysContainingPlace, string place_id) {

			if (!surveysContainingPlace.HasItems()
				|| surveysContainingPlace.Count(x => !x.is_geo_hidden && x.is_geo_notify) == 0
				|| surveysContainingPlace.Any(x => x.geo_last_notify_time == default(DateTime) && (x.geo_notify_times.Count(z => z == place_id) > x.geo_notify_count))) {
				return false;
			}
			if (App.IsIos) {
				return true;
			}

			if (geo_notify_times != null) {
				foreach (var response in surveysContainingPlace) {
					if (response != null) {
						var key = string.Format("{0}.{1}", response._id, place_id);
						if (geo_notify_times.ContainsKey(key)) {
							var date = geo_notify_times[key];
							// Example: with the four-hour delay, a notification sent three hours
							// ago blocks this one and one sent five hours ago does not.
							if (DateTime.UtcNow.CompareTo(date.Add(GEO_NOTIFY_DELAY)) < 0) {
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		public void ShowGeoNotification(List<SurveyModel> surveysContainingPlace, string placeId) {
			var allPlaces = surveysContainingPlace.Select(x => {
				return x.places.AsNotNull().FirstOrDefault(y => y._id == placeId);
			}).Where(x => x != null && x.is_assigned && x.progress == ResponseProgress.not_started);
			var data = new Dictionary<string, string> {
				{ "region.identifier", placeId }
			};
			var message = allPlaces.HasItems() ? "It looks like you just entered a store where you are assigned work. Tap here to get started" : "There are open projects available near you! Tap here to view them now.";
			App.DeviceInfo?.ShowNotification(message, data, null);
			App.Api.LogLocalNotification(new UserNoteModel() {
				text = string.Format("{0} {1} : {2}", message, data.First().Key, data.First().Value),
				note_type = "note",
				user_id = App.User?._id,
				author = App.GetAppVersionString(App.IsAndroid),
			});
			if (App.IsAndroid) {
				geo_notify_times = geo_notify_times ?? new Dictionary<string, DateTime>();
				foreach (var response in surveysContainingPlace) {
					if (response != null) {
						var key = string.Format("{0}.{1}", response._id, placeId);
						geo_notify_times[key] = DateTime.UtcNow;
					}
				}
				// Cleanup < 1 week
				geo_notify_times = geo_notify_times.Where(x => x.Value != default(DateTime) && x.Value.CompareTo(DateTime.UtcNow.AddDays(-7)) > 0).ToDictionary(x => x.Key, x => x.Value);
			}
			TrackingHelper.TrackEvent("Local", "Notification", "Received", new Dictionary<string, string> { { "text", string.Format("{0} {1} : {2}", message, data.First().Key, data.First().Value) }, { "place_id", placeId } });
		}

		public PlaceModel GetPlace(string place_id) {
			if (!place_id.IsValid()) {
				return null;
			}
			// Returns the copy from the first survey that lists the place, even if later surveys
			// hold their own copies.
			var ret = surveys.AsNotNull().FirstOrDefault(x => x.places.HasItems() && x.places.FirstOrDefault(y => y != null && y._id == place_id) != null)?.places?.FirstOrDefault(x => x?._id == place_id);
			return ret;
		}

		public static bool NearbyJobsAvailable(PlaceModel place) {
			// Static, and it reads App.Surveys rather than an instance. It is true when any
			// claimable survey place is the given place, or lies within msa_radius_miles of it by
			// flat-earth distance.
			return place == null || App.Surveys == null ? false : App.Surveys.survey_places.Any(x => SurveyPlace.IsAvailableForClaim(x) && (x.place._id == place._id || (x.place._id != place._id && Utilities.MetersToMiles(PlaceModel.FlatEarth(place.latitude, place.longitude, x.place.latitude, x.place.longitude)) <= App.Surveys.msa_radius_miles)));
		}

		#endregion
		#region Constants

		public static TimeSpan CACHE_TIME = TimeSpan.FromDays(7);
		/// <summary>
		/// A static mutable field, so changing it alters the delay for every instance.
		/// </summary>
		public static TimeSpan GEO_NOTIFY_DELAY = TimeSpan.FromHours(4);

		public static string EMPTY = "No projects are currently available to you, please check back regularly. Enable Push Notifications to receive alerts for new projects.";

		public const string RecommendedTitle = "Recommended Jobs";
		public const string RequestedTitle = "Requested Jobs";

		#endregion
	}
}
