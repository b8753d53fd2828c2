/*
 * Pairs a survey with a place and exposes display values read from the place, its assignment and
 * slot, and the app-wide App.Responses and App.Surveys. Selection state raises change
 * notifications so bound views redraw. Nested comparers order items by distance or due date and
 * test equality by place and survey ids. The static gatherers walk App.Surveys.combined_surveys
 * and sort each place into a titled bucket. They sort every bucket with a comparer chosen per
 * title from the sorts map and wrap it in a SimpleGrouping headed by a ShiftModel.
 */
using System;
using System.Collections.Generic;
using Survey.Helper;
using Newtonsoft.Json;
using System.Linq;
using Xamarin.Forms;
using System.Text;

namespace talraRel
{
    public class SurveyPlace : Model, ISurveyPlace
    {
		#region Constructors

		public SurveyPlace() : base()
		{
		}

		#endregion
	
        #region Enums
        
        public enum GatherFilter
        {
            ALL,
            MINE,
            STARTED,
            NEW,
            UPCOMING,
            EXPIRING,
            RECURRING,
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// Backing field for selected; color reads it directly.
        /// </summary>
        private bool _selected;

        public SurveyModel survey { get; set; }
        public PlaceModel place { get; set; }
        public string custom_title { get; set; }
        public string custom_subtitle { get; set; }

		public bool selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // Notifications fire only on a real change. color is raised too because it is
                // derived from _selected.
                if (value != _selected)
                {
                    _selected = value;
                    NotifyPropertyChanged(nameof(selected));
                    NotifyPropertyChanged("selected");
                    NotifyPropertyChanged(nameof(color));
                    
                }
            }
        }

        public bool is_parent { get; set; }

        /// <summary>
        /// Reads place.assignment_non_null, so this is null only when place is null.
        /// </summary>
        public AssignmentModel assignment
        {
            get
            {
                return place?.assignment_non_null;
            }
        }

		/// <summary>
		/// An explicitly set slot overrides the place's slot; setting it back to null falls back to
		/// place.assignment_slot again.
		/// </summary>
		public AssignmentSlotModel assignment_slot
		{
            get
            {
                return _assignment_slot ?? place?.assignment_slot;
            }
            set
            {
                _assignment_slot = value;
            }
		}
        AssignmentSlotModel _assignment_slot;

		public bool is_available
        {
            get
            {
                // True in two cases. The first is that no slot is in effect (neither the override
                // nor the place's) and the assignment is available. The second is that the place's
                // own slot is requestable.
                return (assignment_slot == null && assignment != null && assignment.is_available) ||
                       (place != null && place.assignment_slot != null && place.assignment_slot.is_requestable);
            }
        }

		public bool has_line
		{
			get
			{
				// A line on either the assignment or the effective slot (override first) counts.
				return (assignment != null && assignment.has_line) ||
						(assignment_slot != null && assignment_slot.has_line);
			}
		}

		public SurveyModel response
        {
            get
            {
                // Returns null until App.Responses exists; otherwise looks the response up by
                // survey, place, assignment and effective slot together.
                if (App.Responses == null) { return null; }
                return App.Responses.GetResponse(survey, place, assignment, assignment_slot);
            }
        }

        public bool show_updating
        {
            get
            {
                return survey != null;
            }
        }

        public string combined_status { get { return place != null ? place.combined_status : string.Empty; } }

        public bool has_timer
        {
            get
            {
                // A timer is shown only for a place with an expiration whose assignment is
                // currently assigned.
                return place != null && place.has_expiration && place.assignment_non_null.is_assigned;
            }
        }

        public string time_remaining_label
        {
            get
            {
                return place != null ? place.assigned_time_remaining_string : string.Empty;
            }
        }
        public Color time_remaining_label_color
        {
            get
            {
                // Falls back to UI.Black when place is null or has no color.
                return place?.assigned_time_color ?? UI.Black;
            }
        }

        public string shipping_status_display_string => assignment?.shipping_status_display_string ?? "";

        public bool is_special_offer
        {
            get
            {
                // True when any request cluster lists an entry whose survey id, place id and slot
                // id all match this item; with no slot, the null slot id matches only entries with
                // a null slot id. survey and place are dereferenced here, so they must be set
                // whenever clusters with places exist.
                if (App.Surveys != null && App.Surveys.request_clusters.HasItems() &&
                    App.Surveys.request_clusters.Any(x => x.survey_places.HasItems() &&
                                                          x.survey_places.Any(y =>
                                                              y.survey_id == survey._id && y.place_id == place._id &&
                                                              y.assignment_slot_id == this.assignment_slot?._id))) { return true; }
                return false;
            }
        }

        [JsonIgnore]
        public bool is_auto_generated_offer { get; set; }

        /// <summary>
        /// A null survey or place contributes an empty string, e.g. " - Main St" when survey is
        /// null.
        /// </summary>
        public string title => survey?.title + " - " + place?.location_name;

		public bool should_show_surveyplace_info => string.IsNullOrEmpty(custom_title);

        /// <summary>
        /// The place's is_new wins whenever a place exists; only without a place does the survey's
        /// flag decide.
        /// </summary>
        public bool is_new { get { return place != null ? place.is_new : survey != null && survey.is_new ; } }
        public string new_or_distance_string
        {
            get
            {
                // When not new, place must be non-null because its distance string is read
                // directly.
                if (is_new) { return "NEW!"; }
                return place.distance_miles_string;
            }
        }

        public Color new_or_distance_color
        {
            get
            {
                if (is_new) { return UI.Highlight;  }
                return place.distance_color;
            }
        }

        public string title_and_reward
        {
            get
            {
                // A null title yields an empty builder; a reward is appended in parentheses, e.g.
                // "Store Audit ($15.00)".
                var builder = new StringBuilder(survey?.title);
                if (!string.IsNullOrEmpty(reward_string))
                    builder.AppendFormat(" ({0})", reward_string);
                return builder.ToString();
            }
        }
        public bool has_hourly_reward
        {
            get
            {
                // An assignment with a valid id decides alone: it must be hourly and have a
                // positive amount or hourly_amount. Only without one does the survey's hourly flag
                // and hourly_reward_cents apply. place must be non-null.
                if (Utilities.IsValid(place.assignment_non_null._id)) { return place.assignment_non_null.is_hourly && (place.assignment_non_null.amount > 0 || place.assignment_non_null.hourly_amount > 0); }
                if (survey != null && survey.hourly_reward_cents > 0 && survey.is_hourly) { return true; }
                return false;
            }
        }

        public string reward_string
        {
            get
            {
                // If the place does not have an assignment_slot (meaning it is an all day category) and has multiple shifts
                if (place?.assignment_slot == null && place?.assignment_slots != null && place.assignment_slots.Count > 1)
                {
                    if (place.assignment_slots.Select(x => x.reward_string).Distinct().Count() > 0)
                        return string.Empty;
                }
                
                if (!string.IsNullOrEmpty(place?.reward_string)) { return string.Format("{0}", place.reward_string); }

                if (assignment_slot != null && assignment_slot.default_payout > 0)
                {
                    // "C" formats with the current culture's currency symbol and decimals.
                    return assignment_slot.default_payout.ToString("C");
                }

                if (!string.IsNullOrEmpty(survey?.reward_string)) { return string.Format("{0}", survey.reward_string); }
                return string.Empty;
            }
        }

        public bool should_show_recurring => survey != null && !survey.is_revision;

        public bool should_show_timer => survey != null && !survey.is_revision;

        /// <summary>
        /// Requires a timed survey, a started time limit on the place's assignment, and an
        /// assignment not in revision.
        /// </summary>
        public bool should_show_in_progress_timer => (survey != null && survey.is_assignment_timed) && (place != null && place.assignment_non_null.assignment_time_limit_started) && !place.assignment_non_null.is_revision;

        /// <summary>
        /// A zero latitude or longitude is treated as having no location, so no distance is shown.
        /// </summary>
        public bool should_show_distance => survey != null && !survey.is_revision && place != null && place.latitude != 0 && place.longitude != 0;

        public bool should_recommend => place != null && place.ShouldRecommend(survey);

        public string status
        {
            get
            {
                // Branch order matters. Without a survey, the place status or "Not Started" is
                // returned. A revision shows "Changes Required", and a recent upload shows
                // "Uploaded - " plus its abbreviated time. Otherwise the place's status is used,
                // which is null when place is null.
                if (survey == null)
                {
                    return place?.combined_status ?? "Not Started";
                }
                else if (survey.is_revision) { return "Changes Required"; }
                else if (survey.is_recent_upload) { return string.Format("Uploaded - {0}", Utilities.ToAbbreviatedMonthTimeString(survey.last_uploaded_at)); }
                else { return place?.combined_status; }
            }
        }

		public Color status_color
		{
			get
            {
                // Mirrors the branches of status so text and color agree; black is the fallback
                // when no place color is available.
                Color color = UI.Black;
                if (survey == null)
                {
                    return place == null ? color : place.color;
                }
                else if (survey.is_revision) {  return UI.Red; }
                else if (survey.is_recent_upload) { return UI.Highlight; }
                else { return place?.color == null ? color : place.color; }

			}
        }

        [JsonIgnore]
        public Color color { get { if (!_selected) { return UI.LightBlack; } return UI.Highlight; } }

        /// <summary>
        /// Builds dimensions from the survey, place and place's assignment, passing null as the
        /// fourth argument.
        /// </summary>
        public CustomDimension[] ga_dimensions { get { return CustomDimension.GetModelDimensions(survey, place, place?.assignment_non_null, null).ToArray() ; } }
        #endregion

		public string shift_title
		{
			get
            {
                return assignment_slot == null ? string.Empty : assignment_slot.shift_title;
            }
        }

		#region Methods

		/// <summary>
		/// True only when survey, place and assignment are all set.
		/// </summary>
		public bool IsValid()
        {
            return survey != null && place != null && assignment != null;
        }

		#region DictionaryConversions

		/// <summary>
		/// Requires non-null place and survey, whose ids are read directly.
		/// </summary>
		public SurveyPlaceIdModel ToSurveyPlaceId()
        {
            return new SurveyPlaceIdModel()
            {
                place_id = place._id,
                survey_id = survey._id
            };
        }

		#endregion

		#region Comparisons

		public bool Matches(string survey_id, string place_id)
        {
            // Null-safe: a missing survey or place compares as a null id, so it matches only a
            // null argument.
            return survey?._id == survey_id && place?._id == place_id;
		}

		public class DistanceComparer : Comparer<SurveyPlace>
		{
			/// <summary>
			/// Items that are null or lack a place compare equal to everything, so they keep no
			/// defined position. Items at the same place are ordered by assignment start time, and
			/// all others by ascending distance, e.g. 1.2 vs 3.5 returns -1.
			/// </summary>
			public override int Compare(SurveyPlace x, SurveyPlace y)
			{
				if (x == null || x.place == null) { return 0; }
				if (y == null || y.place == null) { return 0; }

                //For Corporate Shifts because the Distance is pulled from the assignment slot Distance 
                if (x.place._id == y.place._id) { return DateTime.Compare(x.place.assignment_non_null.start_time, y.place.assignment_non_null.start_time); }
                
                if (x.place.distance > y.place.distance) { return 1; } 
				if (x.place.distance == y.place.distance) { return 0; }

				return -1;
			}
		}

        public class DueDateComparer : Comparer<SurveyPlace>
        {
            public override int Compare(SurveyPlace x, SurveyPlace y)
            {
                if (x == null || x.place == null) { return 0; }
                if (y == null || y.place == null) { return 0; }

                // A default(DateTime) start or end on the assignment means unset, so the place's
                // slot times fill in for it.
                DateTime x_st = x.place.assignment_non_null.start_time, x_et = x.place.assignment_non_null.end_time;
                if (x.place.assignment_slot != null)
                {
                    if (x_st == default(DateTime))
                        x_st = x.place.assignment_slot.start_time;
                    if (x_et == default(DateTime))
                        x_et = x.place.assignment_slot.end_time;
                }

                DateTime y_st = y.place.assignment_non_null.start_time, y_et = y.place.assignment_non_null.end_time;
                if (y.place.assignment_slot != null)
                {
                    if (y_st == default(DateTime))
                        y_st = y.place.assignment_slot.start_time;
                    if (y_et == default(DateTime))
                        y_et = y.place.assignment_slot.end_time;
                }

                // Ascending by end time with ties broken by start, e.g. x ending at 17:00 and y at
                // 15:00 returns 1, placing y first.
                if (x_et == y_et) { return DateTime.Compare(x_st, y_st); }

                if (x_et > y_et) { return 1; }

                return -1;
            }
        }

		public class EqualityComparer : EqualityComparer<SurveyPlace>
        {
            public override bool Equals(SurveyPlace x, SurveyPlace y)
            {
                // Equal when place ids and survey ids both match; two items missing both are
                // equal.
                return x?.place?._id == y?.place?._id && x?.survey?._id == y?.survey?._id;
            }

            public override int GetHashCode(SurveyPlace obj)
            {
                string p_id = obj?.place?._id;
                string s_id = obj?.survey?._id;
                // Null ids become empty strings before concatenation, so items that Equals treats
                // as equal always get the same hash.
                return (Utilities.OnNull(p_id, "") + Utilities.OnNull(s_id, "")).GetHashCode();
            }
        }
        #endregion
        #endregion

		#region Static Methods

		/// <summary>
		/// Returns an empty list until App.Surveys and its surveys are loaded. Only places that are
		/// assigned, have a response or are in revision are considered. Each goes into the first
		/// matching bucket, in this order: revision, ready for upload, started, expiring soon,
		/// assigned and enabled and not blocked for shipping, awaiting shipment, not enabled.
		/// Places matching none are left out.
		/// </summary>
		public static List<SimpleGrouping<ShiftModel, SurveyPlace>> GatherAllAssignmentCategories(List<ShiftModel> filtered_categories, Dictionary<string, SurveyPlaceSort> sorts = null)
        {
            var surveyplace_collection = new List<SimpleGrouping<ShiftModel, SurveyPlace>>();

            var completed = new List<SurveyPlace>();
            var started = new List<SurveyPlace>();
            var revision = new List<SurveyPlace>();
            var expiring = new List<SurveyPlace>();
            var assignments = new List<SurveyPlace>();
            var upcoming = new List<SurveyPlace>();
            var shipments = new List<SurveyPlace>();
            if (App.Surveys == null || App.Surveys.surveys == null) { return surveyplace_collection; }
            App.Surveys.combined_surveys.ForEach((SurveyModel survey) =>
            {
				var nested_places = survey.CombinedPlaces(true).Where(x => x.is_assigned || x.has_response || x.is_revision).ToList();
	            if (nested_places.HasItems())
	            {
		            foreach (var place in nested_places)
		            {
			            // App.Responses is read without a null check, so it must be set before
			            // this runs.
			            var response = App.Responses.GetResponse(survey, place, place.assignment_non_null, place.assignment_slot);
			            if (response != null && response.is_revision)
			            {
				            // Revision entries carry the response rather than the survey, so
				            // status sees response.is_revision and shows "Changes Required" in
				            // red.
				            var surveyplace = new SurveyPlace()
				            {
					            survey = response,
					            place = place
				            };
				            revision.Add(surveyplace);
			            }
			            else if (place.progress == ResponseProgress.ready_for_upload)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            completed.Add(surveyplace);
			            }
			            else if (place.progress == ResponseProgress.started)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            started.Add(surveyplace);
			            }
			            else if (place.is_expiring_soon)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            expiring.Add(surveyplace);
			            }
			            else if (place.assignment_non_null.is_assigned && place.is_enabled && !place.assignment_non_null.blocked_for_shipping)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            assignments.Add(surveyplace);
			            }
			            else if (place.is_awaiting_shipment)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            shipments.Add(surveyplace);
			            }
			            // This case catches all other places with assignment slots that are not currently started
			            else if (!place.is_enabled)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            upcoming.Add(surveyplace);
			            }
		            }
	            }
            });
            
            // Groups are appended in a fixed order: READY TO UPLOAD, IN PROGRESS, REVISIONS
            // NEEDED, EXPIRING SOON, READY TO START, AWAITING SHIPMENT, NOT READY TO START. Empty
            // buckets produce no group.
            if (completed.HasItems())
            {
                completed.Sort(GetSortComparer("READY TO UPLOAD", sorts));
                // The header's sort defaults to distance unless sorts names this title, matching
                // what GetSortComparer picks.
                var category = new ShiftModel() 
                { 
                    title = "READY TO UPLOAD", 
                    collapsed = Compare.IsFiltered(filtered_categories, "READY TO UPLOAD"), 
                    assignment_count = completed.Count(),
                    message = "You completed these assignments but haven’t uploaded them. Please upload them so we can review and approve.",
                    sort = sorts != null && sorts.ContainsKey("READY TO UPLOAD") ? sorts["READY TO UPLOAD"] : SurveyPlaceSort.distance
                };

                // A filtered title keeps its header, collapsed and still counting every item, but
                // gets an empty item list so no rows show.
                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "READY TO UPLOAD") ? new List<SurveyPlace>() : completed));
            }
            
            if (started.HasItems())
            {
                started.Sort(GetSortComparer("IN PROGRESS", sorts));
                var category = new ShiftModel() 
                { 
                    title = "IN PROGRESS", 
                    collapsed = Compare.IsFiltered(filtered_categories, "IN PROGRESS"), 
                    assignment_count = started.Count(),
                    message = "You started these stores but have not finished the work.",
                    sort = sorts != null && sorts.ContainsKey("IN PROGRESS") ? sorts["IN PROGRESS"] : SurveyPlaceSort.distance
                };

                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "IN PROGRESS") ? new List<SurveyPlace>() : started));
            }

            if (revision.HasItems())
            {
                revision.Sort(GetSortComparer("REVISIONS NEEDED", sorts));
                var category = new ShiftModel() 
                { 
                    title = "REVISIONS NEEDED", 
                    collapsed = Compare.IsFiltered(filtered_categories, "REVISIONS NEEDED"), 
                    assignment_count = revision.Count(),
                    message = "You completed these assignments, but we need more information before we can approve them.",
                    sort = sorts != null && sorts.ContainsKey("REVISIONS NEEDED") ? sorts["REVISIONS NEEDED"] : SurveyPlaceSort.distance
                };

                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "REVISIONS NEEDED") ? new List<SurveyPlace>() : revision));
            }
            
            if (expiring.HasItems())
            {
                expiring.Sort(GetSortComparer("EXPIRING SOON", sorts));
                var category = new ShiftModel() 
                { 
                    title = "EXPIRING SOON", 
                    collapsed = Compare.IsFiltered(filtered_categories, "EXPIRING SOON"), 
                    assignment_count = expiring.Count(),
                    message = "",
                    sort = sorts != null && sorts.ContainsKey("EXPIRING SOON") ? sorts["EXPIRING SOON"] : SurveyPlaceSort.distance
                };

                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "EXPIRING SOON") ? new List<SurveyPlace>() : expiring));
            }

            if (assignments.HasItems())
            {
                assignments.Sort(GetSortComparer("READY TO START", sorts));
                var category = new ShiftModel() 
                { 
                    title = "READY TO START", 
                    collapsed = Compare.IsFiltered(filtered_categories, "READY TO START"), 
                    assignment_count = assignments.Count(),
                    message = "",
                    sort = sorts != null && sorts.ContainsKey("READY TO START") ? sorts["READY TO START"] : SurveyPlaceSort.distance
                };

                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "READY TO START") ? new List<SurveyPlace>() : assignments));
            }

            if (shipments.HasItems())
            {
                shipments.Sort(GetSortComparer("AWAITING SHIPMENT", sorts));
                var category = new ShiftModel() 
                { 
                    title = "AWAITING SHIPMENT", 
                    collapsed = Compare.IsFiltered(filtered_categories, "AWAITING SHIPMENT"),
                    assignment_count = shipments.Count(),
                    message = "",
                    sort = sorts != null && sorts.ContainsKey("AWAITING SHIPMENT") ? sorts["AWAITING SHIPMENT"] : SurveyPlaceSort.distance
                };
                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "AWAITING SHIPMENT") ? new List<SurveyPlace>() : shipments));
            }
            
            if (upcoming.HasItems())
            {
                upcoming.Sort(GetSortComparer("NOT READY TO START", sorts));
                var category = new ShiftModel() 
                { 
                    title = "NOT READY TO START", 
                    collapsed = Compare.IsFiltered(filtered_categories, "NOT READY TO START"),
                    assignment_count = upcoming.Count(),
                    message = "",
                    sort = sorts != null && sorts.ContainsKey("NOT READY TO START") ? sorts["NOT READY TO START"] : SurveyPlaceSort.distance
                };
                surveyplace_collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "NOT READY TO START") ? new List<SurveyPlace>() : upcoming));
            }
            return surveyplace_collection;
        }

        private static IComparer<SurveyPlace> GetSortComparer(string title, Dictionary<string, SurveyPlaceSort> sorts)
        {
            // Due-date sorting happens only when sorts explicitly maps this title to due_date; a
            // null map, a missing title or any other value gives distance sorting.
            if (sorts != null && sorts.ContainsKey(title) && sorts[title] == SurveyPlaceSort.due_date)
                return new DueDateComparer();
            else
                return new DistanceComparer();
        }
        
		/// <summary>
		/// Uses the same loading guard and grouping pattern as the assignment gatherer, but only
		/// for requested places. It splits them into not-waitlisted (OPEN REQUESTS, first) and
		/// waitlisted (WAITLIST, second).
		/// </summary>
		public static List<SimpleGrouping<ShiftModel, SurveyPlace>> GatherAllRequestedCategories(List<ShiftModel> filtered_categories, Dictionary<string, SurveyPlaceSort> sorts = null)
        {
            var collection = new List<SimpleGrouping<ShiftModel, SurveyPlace>>();

            var requested = new List<SurveyPlace>();
            var waitlisted = new List<SurveyPlace>();
            
            if (App.Surveys == null || App.Surveys.surveys == null) { return collection; }
            App.Surveys.combined_surveys.ForEach((SurveyModel survey) =>
            {
                survey.CombinedPlaces(true);
                var nested_places = survey.CombinedPlaces(true).Where(x => x.is_requested).ToList();
	            if (nested_places.HasItems())
	            {
		            foreach (var place in nested_places)
		            {
			            if (!place.is_waitlisted)
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            requested.Add(surveyplace);
			            }
			            else
			            {
				            var surveyplace = new SurveyPlace()
				            {
					            survey = survey,
					            place = place
				            };
				            waitlisted.Add(surveyplace);
			            }
		            }
	            }
            });

            if (requested.HasItems())
            {
                requested.Sort(GetSortComparer("OPEN REQUESTS", sorts));
                var category = new ShiftModel() 
                { 
                    title = "OPEN REQUESTS", 
                    collapsed = Compare.IsFiltered(filtered_categories, "OPEN REQUESTS"),
                    assignment_count = requested.Count(),
                    message = "Stores you requested that have yet to be assigned to anyone.",
                    sort = sorts != null && sorts.ContainsKey("OPEN REQUESTS") ? sorts["OPEN REQUESTS"] : SurveyPlaceSort.distance
                };
                // As with the assignment groups, a filtered title yields a collapsed header with
                // the full count and no rows.
                collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "OPEN REQUESTS") ? new List<SurveyPlace>() : requested));
            }
            
            if (waitlisted.HasItems())
            {
                waitlisted.Sort(GetSortComparer("WAITLIST", sorts));
                var category = new ShiftModel() 
                { 
                    title = "WAITLIST", 
                    collapsed = Compare.IsFiltered(filtered_categories, "WAITLIST"),
                    assignment_count = waitlisted.Count(),
                    message = "You requested these stores, but they have been assigned to other people. We will contact you if there are any cancellations.",
                    sort = sorts != null && sorts.ContainsKey("WAITLIST") ? sorts["WAITLIST"] : SurveyPlaceSort.distance
                };

                collection.Add(new SimpleGrouping<ShiftModel, SurveyPlace>(category, Compare.IsFiltered(filtered_categories, "WAITLIST") ? new List<SurveyPlace>() : waitlisted));
            }
			return collection;
        }

		public static bool IsAvailableForClaim(SurveyPlace surveyPlace)
		{
			// Claimable only when there is no response yet and an assignment is available without
			// a line. The survey must also require a claim but not a request, and the item must
			// not be a parent. surveyPlace must be non-null, and survey is only dereferenced once
			// the assignment checks pass.
			return surveyPlace.response == null &&
			       surveyPlace.assignment != null &&
			       surveyPlace.assignment.is_available &&
			       !surveyPlace.assignment.has_line &&
			       surveyPlace.survey.is_claim_required &&
			       !surveyPlace.survey.is_request_required &&
			       !surveyPlace.is_parent;
		}

        #endregion
    }
}
