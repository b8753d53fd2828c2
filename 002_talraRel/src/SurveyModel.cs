/*
 * Holds one survey as it arrives from JSON and, once cloned by CreateResponseSurvey for a place
 * and assignment, the state of a response in progress on that survey. Stored fields round-trip
 * through Newtonsoft.Json, while the many JsonIgnore properties derive display text, colors,
 * counts and status flags on each read. Several of these read shared application state
 * (App.Responses, App.Surveys, App.Position, App.Version), so their values change as those do.
 * Visibility works as a callback chain: WithVisibleSections runs the transition logic to pick
 * sections, then question visibility, then inventory item visibility, then shims, and only then
 * hands the sections on. CreateResponse packs the answers, media paths and geofence and timer
 * events into a ResponseModel for upload. RestoreAnswers loads saved answers back onto the
 * questions and inventory items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Survey.TransitionLogic;
using System.Threading.Tasks;
using PCLStorage;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace talraRel
{
	/// <summary>
	/// Each instance is either a survey from the survey list or, after CreateResponseSurvey, a
	/// response copy whose place, started_at and answer state are set. Computed members carry
	/// JsonIgnore, so only plain properties are serialized.
	/// </summary>
	public class SurveyModel : Model
	{
		#region data

		/// <summary>
		/// One visit-time rule for a named weekday or for "everyday". The type field decides how
		/// startTime and endTime are read: a forbidden window, a fully blocked day, or, for any
		/// other value, an allowed window.
		/// </summary>
		public class VisitTimeConstraint
		{    
			/// <summary>
			/// Compare returns 1 only when x is an everyday entry and y is not, and -1 otherwise.
			/// OrderBy in GetVisitTimeDescriptions uses it to move everyday entries behind the
			/// day-specific ones.
			/// </summary>
			public class SortComparer : Comparer<SurveyModel.VisitTimeConstraint>
			{
				public override int Compare(SurveyModel.VisitTimeConstraint x, VisitTimeConstraint y)
				{
					// The day comparison ignores case, and a null day gives a null result from ?.
					// so it never counts as everyday.
					if(x.day?.ToLower() == "everyday")
					{
						if(y.day?.ToLower() != "everyday"){

							return 1;

						}

					}

					return -1;
				}
			}


			/// <summary>
			/// These two strings are the only type values given a meaning. block_whole_day and
			/// not_allowed match them exactly and with case.
			/// </summary>
			public const string TYPE_NOT_ALLOWED = "not_allowed";
			public const string TYPE_BLOCK_WHOLE_DAY = "block_whole_day";


			public string day { get; set; }
			public TimeSpan startTime { get; set; }
			public TimeSpan endTime { get; set; }
			public string type { get; set; }


			[Newtonsoft.Json.JsonIgnore]
			public bool block_whole_day{
				get{

					return !string.IsNullOrEmpty(type) && type == TYPE_BLOCK_WHOLE_DAY;

				}
			}

			[Newtonsoft.Json.JsonIgnore]
			public bool not_allowed{
				get{

					return !string.IsNullOrEmpty(type) && type == TYPE_NOT_ALLOWED;

				}
			}



			[Newtonsoft.Json.JsonIgnore]
			public string full_description
			{
				get
				{

					// Example: day "Monday" with an allowed window 09:00 to 17:00 gives "Monday:
					// 09:00 AM - 05:00 PM".
					return $"{day}: {time_description}";

				}
			}
			[Newtonsoft.Json.JsonIgnore]
			public string not_allowed_string{
				get{

					if(!not_allowed)
						return "";


					return " (Not Allowed)";


				}
			}

			[Newtonsoft.Json.JsonIgnore]
			public string time_description
			{
				get{

					// A blocked day ignores its times and reads "Not Allowed". A forbidden window
					// 13:00 to 14:00 reads "01:00 PM - 02:00 PM (Not Allowed)", and an allowed
					// window gets no suffix.
					return !block_whole_day ? $"{startDisplayTime} - {endDisplayTime}{not_allowed_string}" : "Not Allowed";

				}


			}

			[Newtonsoft.Json.JsonIgnore]
			public string startDisplayTime{

				get{

					// The TimeSpan is added to today's date so that DateTime formatting can print
					// it on a 12-hour clock. "hh" pads the hour to two digits, and "tt" is the
					// AM/PM designator of the current culture.
					var dt = DateTime.Today.Add(startTime);
					return dt.ToString("hh:mm tt");

				}

			}
			[Newtonsoft.Json.JsonIgnore]
			public string endDisplayTime
			{

				get
				{

					var dt = DateTime.Today.Add(endTime);
					return dt.ToString("hh:mm tt");

				}

			}


		}


		/// <summary>
		/// Of these spans, is_stale uses STALE_SPAN and should_location_listen uses
		/// LOCATION_LISTEN_SPAN. is_recent uses ResponseListModel.DEFAULT_RECENT_UPLOAD_SPAN
		/// instead of RECENT_UPLOAD_SPAN.
		/// </summary>
		public static readonly TimeSpan NEW_SPAN = TimeSpan.FromHours(4.0);
		public static readonly TimeSpan EXPIRING_SOON_SPAN = TimeSpan.FromHours(24.0);
		public static readonly TimeSpan LOCATION_LISTEN_SPAN = TimeSpan.FromHours(12.0);
		public static readonly TimeSpan RECENT_UPLOAD_SPAN = TimeSpan.FromHours(12.0);
		public static readonly TimeSpan STALE_SPAN = TimeSpan.FromHours(4.0);

		public delegate void SurveyHandler(SurveyModel survey);

		public string _id { get; set; }
		public string title { get; set; }
		public string survey_category_name { get; set; }

		public string pre_assignment_notice { get; set; }

		private string _custom_category;
		public string custom_category
		{
			// An empty or null override falls back to survey_category_name.
			// learning_center_category chains onto this property, so it falls back through
			// custom_category to the same name.
			get => !string.IsNullOrEmpty(_custom_category) ? _custom_category : survey_category_name;
			set => _custom_category = value;
		}

		public int total_claim_limit { get; set; }
		public int active_claim_limit { get; set; }
		public string description { get; set; }
		public string short_description { get; set; }
		public string upload_method { get; set; }
		public List<DynamicRewardModel> enabled_dynamic_rewards { get; set; }
		public bool is_unrestricted { get; set; }
		public bool is_msg { get; set; }
		public bool is_linear { get; set; }
		public bool is_claim_required { get; set; }
		public bool is_request_required { get; set; }
		public bool is_enroute_enabled { get; set; }
		public bool is_onetime_places { get; set; }
		public bool is_recurring { get; set; }
		public bool is_geo_notify { get; set; }
		public DateTime geo_last_notify_time { get; set; }
		/// <summary>
		/// This starts as an empty list, so a fresh instance holds an empty collection here rather
		/// than null.
		/// </summary>
		public List<string> geo_notify_times { get; set; } = new List<string>();
		public int geo_notify_count { get; set; }
		public bool is_nearby_required { get; set; }
		public bool is_learning_center { get; set; }
		public bool is_read { get; set; }
		public bool is_deleted { get; set; }

		public bool show_badge { get; set; }
		public string badge_prompt_text { get; set; }
		public string custom_badge_text { get; set; }
		private string _learning_center_category {get;set;}
		public string learning_center_category
		{
			get => !string.IsNullOrEmpty(_learning_center_category) ? _learning_center_category : custom_category;
			set => _learning_center_category = value;
		}
		public bool is_learning_center_exclusive { get; set; }
		public DateTime new_timestamp { get; set; }
		public bool geo_required { get; set; }
		public bool geo_triggered { get; set; }
		public bool silent_geotriggers { get; set; }
		public bool silent_geo_validation_required { get; set; }
		public int survey_time { get; set; }
		public int survey_time_max { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public string survey_time_string
		{
			get
			{
				// Example: 0 gives ""; survey_time 10 with survey_time_max 15 gives "~10-15 min";
				// 10 with a max of 0 gives "~10 min".
				if (survey_time == 0)
				{
					return "";
				}
				if (survey_time_max != 0)
				{
					return $"~{survey_time}-{survey_time_max} min";
				}
				return $"~{survey_time} min";
			}
		}
		public int reward_cents { get; set; }
		public int reward_range_min { get; set; }
		public int reward_range_max { get; set; }
		public string reward_range_message { get; set; }
		public string reward_message_override { get; set; }
		public int hourly_reward_cents { get; set; }
		public string inv_fields { get; set; }
		public bool update_available { get; set; }
		public DateTime update_request_time_now { get; set; }
		public List<SectionModel> sections { get; set; }
		public InventoryModel inventory_template { get; set; }
		public bool is_dynamic_inventory { get; set; }
		public List<PlaceModel> places { get; set; }
		public string inventory_after_section { get; set; }
		public List<AttachmentModel> attachments { get; set; }
		public List<ExampleResultModel> example_results { get; set; }
		public bool is_hourly { get; set; }
		public bool hourly_timer_enabled { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public bool is_printing_required => (from x in attachments.AsNotNull()
											 where x != null
											 select x).Any((AttachmentModel x) => x.printing_required);
		public string missing_questions_message { get; set; }
		public bool disable_preview { get; set; }
		public string preview_message_text { get; set; }
		public string revision_message { get; set; }
		public List<TimeSpan> request_deadlines { get; set; }
		public List<TimeSpan> extension_times { get; set; }
		public string place_message { get; set; }
		public string location_override_reason { get; set; }
		/// <summary>
		/// Builds the full constraint list as text with "&lt;br/&gt;&lt;br/&gt;" between entries,
		/// which suggests it is shown as HTML. Example: a Monday 9-5 rule plus an everyday 8-6 rule
		/// gives " - Monday: 09:00 AM - 05:00 PM&lt;br/&gt;&lt;br/&gt; - All Other Days: 08:00 AM -
		/// 06:00 PM&lt;br/&gt;&lt;br/&gt;". With only the Monday rule, the ending reads " - All
		/// Other Days: All Day". With only everyday rules, they are printed with their own day
		/// text. With no rules the result is "".
		/// </summary>
		public string GetVisitTimeDescriptions()
		{
			var value = "";

			if(visit_time_constraints.HasItems())
			{
				// OrderBy is deferred. The Any calls and the foreach below each enumerate it
				// again, which sorts the list again each time.
				var constraints = visit_time_constraints.OrderBy(x => x, new VisitTimeConstraint.SortComparer());
				// True when any day-specific constraint exists, which
				// makes the everyday entry read as "All Other Days".
				var daySpecificConstraintsExist = constraints.Any(x => x.day?.ToLower() != "everyday");

				foreach(var item in constraints)
				{
					if(item.day?.ToLower() == "everyday" && daySpecificConstraintsExist)
					{

						value +=$" - {($"All Other Days: {(item.time_description)}")}{"<br/><br/>"}";
					}
					else
					{
						value +=$" - {(item.full_description)}{"<br/><br/>"}";

					}


				}
				// This line is added only when day-specific rules exist but no everyday rule does,
				// so the days without their own rule are shown as open.
				if(daySpecificConstraintsExist)
				{

					if(!constraints.Any(x => x.day?.ToLower() == "everyday"))
					{

						value +=$" - {("All Other Days: All Day")}{"<br/><br/>"}";

					}

				}
			}


			return value;

		}
		public List<VisitTimeConstraint> visit_time_constraints { get; set; }
		public bool is_blocking_visit_times { get; set; }
		public bool ship_first_visit_only { get; set; }
		public bool offer_recurring_visits { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public string today_allowed_visit_times_string
		{
			get
			{
				var value = "";

				// DayOfWeek.ToString("G") gives the English enum name, such as "Tuesday". Rules
				// match today only when day holds that English name, in any case.
				var today = DateTime.Now.DayOfWeek.ToString("G");


				if(visit_time_constraints.HasItems())
				{
					// Rules for today's weekday win over everyday rules. When neither exists, the
					// day reads "All Day". TrimEnd removes the trailing ", " left by the loop; for
					// example, two windows give "Visit Times (For Today): 08:00 AM - 10:00 AM,
					// 02:00 PM - 04:00 PM". With no rules at all, the result is "".
					if(visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals(today.ToLower())))
					{
						var constraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals(today.ToLower()));
						value = "Visit Times (For Today): ";
						foreach(var item in constraints)
						{
							value += $"{item.time_description}, ";
						}
						return value.TrimEnd(new char[] { ' ', ',', });
					}
					else if(visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals("everyday")))
					{
						var constraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals("everyday"));
						value = "Visit Times (For Today): ";
						foreach(var item in constraints)
						{
							value += $"{item.time_description}, ";
						}
						return value.TrimEnd(new char[] { ' ', ',', });
					}
					else
					{
						return $"Visit Times (For Today): All Day";
					}
				}

				return value;

			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public FormattedString today_allowed_visit_times_string_formatted
		{
			get
			{
				// Uses the same selection as today_allowed_visit_times_string, but puts each
				// window on its own line in a 14-point span. The smaller tap hint at the end is
				// added even when there are no constraints.
				var value = new FormattedString();

				var today = DateTime.Now.DayOfWeek.ToString("G");


				if(visit_time_constraints.HasItems())
				{
					if(visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals(today.ToLower())))
					{
						var constraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals(today.ToLower()));
						value.Spans.Add(new Span { Text = "Visit Times (For Today): ", FontFamily = UI.FontRegular, FontSize = 14 });

						foreach(var item in constraints)
						{
							value.Spans.Add(new Span { Text = "\n" + item.time_description, FontFamily = UI.FontRegular, FontSize = 14 });

						}
					}
					else if(visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals("everyday")))
					{
						var constraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals("everyday"));
						value.Spans.Add(new Span { Text = "Visit Times (For Today): ", FontFamily = UI.FontRegular, FontSize = 14 });

						foreach(var item in constraints)
						{
							value.Spans.Add(new Span { Text = "\n" + item.time_description, FontFamily = UI.FontRegular, FontSize = 14 });

						}


					}
					else
					{
						value.Spans.Add(new Span { Text = "Visit Times (For Today): ", FontFamily = UI.FontRegular, FontSize = 14 });

						value.Spans.Add(new Span { Text = $"\nAll Day", FontFamily = UI.FontRegular, FontSize = 14 });

					}
				}

				value.Spans.Add(new Span { Text = $"\n\n (Tap for Full List Of Time Constraints)", FontFamily = UI.FontRegular, FontSize = 12 });

				return value;

			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool is_in_time_window
		{
			get
			{

				// A list that is null or empty means no restriction, so the survey counts as in
				// its window.
				if(visit_time_constraints?.Count == 0 || visit_time_constraints == null)
					return true;


				var currentTime = DateTime.Now;
				// Milliseconds are dropped and the bounds below are inclusive. A window whose
				// endTime is earlier than its startTime matches no time of day.
				var timeOfDay = new TimeSpan(currentTime.Hour, currentTime.Minute, currentTime.Second);

				var today = DateTime.Now.DayOfWeek.ToString("G");

				// Example: if the only rules are for Monday and today is Tuesday, this returns
				// true before any window is checked.
				if(!visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals(today.ToLower())))
				{ // Restrictions aren't for today, check general ever day

					if(!visit_time_constraints.Any(x => x.day.OnNull("").ToLower().Equals("everyday")))
					{ // No restriction is for everyday either, bail
						return true;
					}

				}



				// Today's own rules replace the everyday rules completely. Everyday rules are used
				// only when no rule names today.
				var todaysConstraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals(today.ToLower()));

				if(!todaysConstraints.HasItems())
				{
					todaysConstraints = visit_time_constraints.Where(x => x.day.OnNull("").ToLower().Equals("everyday"));
				}



				// Forbidden windows are checked first, so they override an allowed window that
				// overlaps them.
				var excludedTimes = todaysConstraints.Where(x => x.not_allowed);
				foreach(var time in excludedTimes)
				{
					if(timeOfDay >= time.startTime && timeOfDay <= time.endTime)
					{ // Time is not allowed
						return false;
					}
				}


				// Example: everyday 09:00-17:00 allowed plus 12:00-13:00 not_allowed. At 12:30 the
				// loop above returns false; at 14:00 this loop returns true; at 18:00 it falls
				// through to false. A block_whole_day rule returns false as soon as it is reached.
				var restrictions = todaysConstraints.Where(x => !x.not_allowed);
				foreach(var time in restrictions)
				{

					if(time.block_whole_day)
					{
						return false;
					}

					if(timeOfDay >= time.startTime && timeOfDay <= time.endTime)
					{ // Time is allowed
						return true;
					}

				}



				return false;


			}
		}
		public string access_text { get; set; }
		public string access_text_override { get; set; }
		public List<ShippingModel> shipments { get; set; }
		public List<DynamicRewardModel> dynamic_rewards { get; set; }
		public List<string> work_attributes { get; set; }
		public bool is_demo { get; set; }
		public bool is_reset { get; set; }
		public bool is_selling { get; set; }
		public List<FileSummary> media_files { get; set; }
		private string _claim_window;
		public string claim_window
		{
			// With no value set, this reads "within 24 hours".
			get => !string.IsNullOrEmpty(_claim_window) ? _claim_window : "within 24 hours";
			set => _claim_window = value;
		}

		public string min_app_version { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public Version minimum_supported_version
		{
			get
			{
				// Returns null when min_app_version is empty or cannot be parsed as a
				// System.Version.
				if(!string.IsNullOrEmpty(min_app_version))
				{
					Version v = null;
					if(Version.TryParse(min_app_version, out v))
					{
						return v;
					}
				}

				return null;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool is_min_version_met
		{
			get
			{
				// Returns true when App.Version is missing or cannot be parsed, or when there is
				// no minimum. Example: minimum "2.5.0" and app "2.4.9" make CompareTo positive, so
				// the result is false; equal versions pass.
				if(!string.IsNullOrEmpty(App.Version))
				{
					Version v = null;
					if(Version.TryParse(App.Version, out v))
					{
						return minimum_supported_version == default(Version) || minimum_supported_version.CompareTo(v) <= 0;
					}
				}
				return true;
			}
		}
		public string response_id { get; set; }
		public string user_id { get; set; }
		public PlaceModel place { get; set; }
		public DateTime started_at { get; set; }
		public DateTime restore_date { get; set; }
		public DateTime last_answered_at
		{
			get => _last_answered_at;
			set => _last_answered_at = value;
		}
		/// <summary>
		/// This starts at DateTime.MinValue, which equals default(DateTime), so an unanswered
		/// response reads as default in is_stale and is_recent.
		/// </summary>
		private DateTime _last_answered_at = DateTime.MinValue;
		public DateTime last_uploaded_at
		{
			get => _last_uploaded_at;
			set => _last_uploaded_at = value;
		}
		private DateTime _last_uploaded_at = DateTime.MinValue;
		public DateTime recent_upload_start_time { get; set; }
		public bool should_upload { get; set; }
		public DateTime data_uploaded_date { get; set; }
		/// <summary>
		/// Needs an upload date and no answer after it. has_updated_data uses &gt;=, so an answer
		/// stamped exactly at the upload time counts as updated data while data_uploaded is false.
		/// </summary>
		public bool data_uploaded => data_uploaded_date != default(DateTime) && last_answered_at < data_uploaded_date;
		public string assignment_id { get; set; }
		public bool force_upload { get; set; }
		public string current_section_key { get; set; }
		public double latitude { get; set; }
		public double longitude { get; set; }
		public double? geo_accuracy { get; set; }
		public long modify_after_upload_ticks { get; set; }
		public bool is_shell { get; set; }
		public List<VisitSummary> visit_summaries { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public bool is_uploading { get; set; }
		public bool user_in_geofence { get; set; }
		public List<GeofenceValidationEvent> validation_events { get; set; }
		public List<TimerValidationEvent> timer_events { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public bool is_timer_active
		{
			get
			{
				// Active means that the event with the latest event_time started the timer. A null
				// or empty event list gives false.
				var last_event = recent_timer_event;
				return last_event != null && last_event.timer_started;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public TimerValidationEvent recent_timer_event
		{
			get
			{
				return timer_events.HasItems() ? timer_events.OrderByDescending(x => x.event_time).ToList().FirstOrDefault() : null;
			}
		}
		public TimeSpan time_spent { get; set; }
		public bool prefer_javascript_transitions { get; set; }
		public bool prefer_javascript_filters { get; set; }
		public List<string> removed_survey_media { get; set; }
		public bool is_missing_media { get; set; }
		public bool has_assignment_slots { get; set; }
		public bool allow_extension_requests { get; set; }
		public int? max_slots_in_advance_to_allow_requesting { get; set; }
		public bool is_assignment_timed { get; set; }
		public TimeSpan timed_assignment_time { get; set; }
		public string timed_assignment_message { get; set; }

		public string start_default_date { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public DateTime start_default_datetime
		{
			get
			{

				// Returns the parsed date only when its local-time form is still in the future.
				// Otherwise it returns DateTime.MinValue as the "no default" value. The formatted
				// version below prints the local time with the "f" pattern (long date, short
				// time).
				if(string.IsNullOrEmpty(start_default_date))
				{
					return DateTime.MinValue;
				}

				DateTime deafaultStartDateTime;

				var result = DateTime.TryParse(start_default_date, out deafaultStartDateTime);

				if(result && deafaultStartDateTime.ToLocalTime() > DateTime.Now) // Make sure its in the future)
				{

					return deafaultStartDateTime;

				}

				return DateTime.MinValue;

			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string start_default_date_formatted
		{
			get
			{
				if(string.IsNullOrEmpty(start_default_date))
				{
					return string.Empty;
				}

				DateTime deafaultStartDateTime;

				var result = DateTime.TryParse(start_default_date, out deafaultStartDateTime);

				if(result && deafaultStartDateTime.ToLocalTime() > DateTime.Now) // Make sure its in the future)
				{

					return deafaultStartDateTime.ToLocalTime().ToString("f");

				}

				return string.Empty;

			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<QuestionModel> all_questions => (from x in sections.AsNotNull()
													 where x != null && x.visible_questions.HasItems()
													 select x.visible_questions).SelectMany((IEnumerable<QuestionModel> x) => x).Where(delegate (QuestionModel x)
													 {
														 bool result;
														 if(x != null)
														 {
															 result = true;
														 }
														 else
														 {
															 result = false;
														 }
														 return result;
													 })
													 .ToList();
		[Newtonsoft.Json.JsonIgnore]
		public int questions_answered => (from x in sections.AsNotNull()
										  where x != null && x.type != "inventory" && x.visible_questions.HasItems()
										  select x.visible_questions.Where(delegate (QuestionModel y)
										  {
											  bool result;
											  if(y != null)
											  {
												  result = true;
											  }
											  else
											  {
												  result = false;
											  }
											  return result;
										  })).SelectMany((IEnumerable<QuestionModel> x) => x).Count((QuestionModel x) => x.isAnswered);
		[Newtonsoft.Json.JsonIgnore]
		public int inventory_available => inventory_template?.items?.Count ?? 0;
		[Newtonsoft.Json.JsonIgnore]
		public int inventory_answered => inventory_template?.items?.Count((InventoryItemModel x) => x.answers.HasItems()) ?? 0;
		[Newtonsoft.Json.JsonIgnore]
		public TimeSpan modify_after_upload_span => TimeSpan.FromTicks(modify_after_upload_ticks);
		[Newtonsoft.Json.JsonIgnore]
		public bool is_recent_upload => last_uploaded_at != default(DateTime);
		[Newtonsoft.Json.JsonIgnore]
		public bool is_revision => place != null && place.assignment_non_null.is_revision;
		[Newtonsoft.Json.JsonIgnore]
		public bool modified_since_restore => is_revision && last_answered_at > restore_date;
		[Newtonsoft.Json.JsonIgnore]
		public bool is_expired => place != null && place.assignment_non_null.is_expired;
		[Newtonsoft.Json.JsonIgnore]
		public bool is_new => new_timestamp != default(DateTime);
		/// <summary>
		/// A response with a place qualifies when a modify-after-upload window is set (ticks &gt;
		/// 0) or when is_recent holds.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public bool qualifies_for_recent_upload_ghost => place != null && (modify_after_upload_ticks > 0 || is_recent);
		[Newtonsoft.Json.JsonIgnore]
		public bool is_recent
		{
			get
			{
				// Needs some recorded upload first. Then it checks the time since the last answer,
				// not since the upload, against DEFAULT_RECENT_UPLOAD_SPAN. The comparison uses
				// UtcNow, so last_answered_at is treated as UTC.
				if(!(last_uploaded_at != default(DateTime)))
				{
					return false;
				}
				DateTime dt = last_answered_at;
				TimeSpan recent_UPLOAD_SPAN = ResponseListModel.DEFAULT_RECENT_UPLOAD_SPAN;
				if(dt.Add(recent_UPLOAD_SPAN) > DateTime.UtcNow)
				{
					return true;
				}
				return false;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool has_assignment => CombinedPlaces().Any((PlaceModel x) => x != null && x.is_assigned);
		[Newtonsoft.Json.JsonIgnore]
		public TimeSpan recent_upload_time_remaining
		{
			get
			{
				TimeSpan time_remaining = TimeSpan.FromSeconds(0.0);
				// The result is the upload start time plus the window, minus the current UTC time,
				// with negative values raised to zero. Example: a 2-hour window started 30 minutes
				// ago gives 01:30:00. With no window or no start time, the result is zero.
				if(modify_after_upload_ticks > 0 && recent_upload_start_time != default(DateTime))
				{
					time_remaining = recent_upload_start_time + modify_after_upload_span - DateTime.UtcNow;
					if(time_remaining.TotalSeconds < 0.0)
					{
						time_remaining = TimeSpan.FromSeconds(0.0);
					}
				}
				return time_remaining;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string recent_upload_time_remaining_string
		{
			get
			{
				if(recent_upload_start_time.Ticks == 0L)
				{
					return string.Empty;
				}
				// The "hh" custom TimeSpan format shows only the hours inside one day, so 25 hours
				// remaining would show as "01:00:00".
				return $"Final in {recent_upload_time_remaining.ToString("hh\\:mm\\:ss")}";
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Color recent_upload_time_color
		{
			get
			{
				// Red shows below 30 minutes, including a window that has already run out at zero.
				if(recent_upload_time_remaining < TimeSpan.FromMinutes(30.0))
				{
					return UI.Red;
				}
				return UI.Black;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool show_for_upload => !media_uploaded || !data_uploaded;
		[Newtonsoft.Json.JsonIgnore]
		public string start_text => $"Started - {Utilities.ToAbbreviatedMonthTimeString(started_at.ToLocalTime())}";
		[Newtonsoft.Json.JsonIgnore]
		public string upload_size_text
		{
			get
			{
				string mb_string = "";
				// Uses decimal units, and integer division truncates. Examples: 9,999 bytes gives
				// "Less than 10.0KB", 250,000 gives "250KB", 3,400,000 gives "3MB". Each read of
				// response_size_bytes gathers media and sums file sizes again, so this getter does
				// that work twice.
				long diff = response_size_bytes;
				if(diff < 10000L)
				{
					mb_string = "Less than 10.0KB";
				}
				else if(diff < 1000000L)
				{
					mb_string = string.Format("{0:n0}KB", response_size_bytes / 1000L);
				}
				else
				{
					mb_string = string.Format("{0:n0}MB", response_size_bytes / 1000L / 1000L);
				}
				return $"Total Size - {mb_string}";
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Color upload_size_color
		{
			get
			{
				// Green while the pending upload is under 10,000,000 bytes (10 MB in decimal
				// units).
				if(response_size_bytes < 10000000L)
				{
					return UI.Green;
				}
				return UI.Red;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string assignment_in_progress_time_remaining_string
		{
			get
			{
				if(!is_assignment_timed || place == null || !place.assignment_non_null.in_progress_time_remaining.HasValue)
				{
					return null;
				}
				// Hours come from the floored TotalHours, so they can go past 24. Minutes and
				// seconds come from the TimeSpan custom "mm" and "ss" formats. Example: 26h 5m 3s
				// left gives "26:05:03". The getter returns null when the assignment is not timed
				// or no time remaining is known.
				return string.Format("{0:00}:{1:mm}:{1:ss}", Math.Floor(place.assignment_non_null.in_progress_time_remaining.Value.TotalHours), place.assignment_non_null.in_progress_time_remaining.Value);
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Color assignment_in_progress_time_remaining_color
		{
			get
			{
				if(!is_assignment_timed || place == null || !place.assignment_non_null.in_progress_time_remaining.HasValue)
				{
					return UI.Black;
				}
				if(place.assignment_non_null.in_progress_time_remaining.Value < TimeSpan.FromHours(1.0))
				{
					return UI.Red;
				}
				return UI.Black;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool assignment_in_progress_time_expired
		{
			get
			{
				if(is_assignment_timed && place != null)
				{
					return place.assignment_non_null.assignment_time_limit_expired;
				}
				return false;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool has_reward => has_reward_range || reward_cents > 0 || hourly_reward_cents > 0;
		[Newtonsoft.Json.JsonIgnore]
		public bool has_reward_range => reward_range_min >= 0 && reward_range_max > 0 && reward_range_max > reward_range_min;
		[Newtonsoft.Json.JsonIgnore]
		public string reward_string
		{
			get
			{
				// Priority order is: an hourly rate (only when is_hourly is set), then a range,
				// then a flat amount. Cents are divided by 100 and formatted as currency in the
				// current culture, so 1250 shows as "$12.50" under en-US and an hourly 1500 shows
				// as "$15.00/HR".
				if(hourly_reward_cents > 0 && is_hourly)
				{
					return $"{(hourly_reward_cents / 100.0):C}/HR";
				}
				if(has_reward_range)
				{
					return reward_range_string;
				}
				if(reward_cents != 0)
				{
					return $"{reward_cents / 100.0:C}";
				}
				return "";
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string reward_range_string => $"{reward_range_min / 100.0:C} - {reward_range_max / 100.0:C}";

		[Newtonsoft.Json.JsonIgnore]
		public string assignment_range_string
		{
			get
			{
				// A range on the place's assignment takes precedence over the survey's own range.
				// With neither, the result is empty.
				if(place != null && place.assignment_non_null.has_reward_range)
				{
					return place.assignment_non_null.reward_range_string;
				}
				if(has_reward_range)
				{
					return reward_range_string;
				}
				return string.Empty;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool has_dynamic_reward
		{
			get
			{
				if(dynamic_rewards.HasItems())
				{
					// Dynamic rewards count only when at least one of them has a non-zero
					// reward_cents.
					return dynamic_rewards.Any((DynamicRewardModel x) => x.reward_cents != 0);
				}
				return false;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public int base_reward_cents
		{
			get
			{
				// The first non-zero source wins, in this order: the assignment amount in currency
				// units times 100 (truncated to an int), the assignment range minimum, the place
				// reward, the survey flat reward, then the survey range minimum. Example: an
				// assignment amount of 12.5 gives 1250, whatever the survey values are.
				int reward = 0;
				bool more = false;
				if(place != null)
				{
					if(place.assignment_non_null.amount != 0.0)
					{
						reward = (int)(place.assignment_non_null.amount * 100.0);
						more = true;
					}
					if(!more && place.assignment_non_null.has_reward_range)
					{
						reward = place.assignment_non_null.reward_range_min_cents;
						more = true;
					}
					if(!more && place.reward_cents != 0)
					{
						reward = place.reward_cents;
						more = true;
					}
				}
				if(!more && reward_cents != 0)
				{
					reward = reward_cents;
					more = true;
				}
				if(!more && has_reward_range)
				{
					reward = reward_range_min;
					more = true;
				}
				return reward;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool shipment_required => (from x in work_attributes.AsNotNull()
										  where x != null
										  select x).Contains("shipment_required") || (from x in work_attributes.AsNotNull()
																					   where x != null
																					   select x).Contains("shipment_clientdirect");
		[Newtonsoft.Json.JsonIgnore]
		public bool shipment_client => (from x in work_attributes.AsNotNull()
										where x != null
										select x).Contains("shipment_clientdirect");
		[Newtonsoft.Json.JsonIgnore]
		public string shipping_status => shipments.HasItems() ? shipments.OrderByDescending((ShippingModel x) => x.progress).First().status : "";
		[Newtonsoft.Json.JsonIgnore]
		public string shipping_status_display_string
		{
			get
			{
				if(!string.IsNullOrEmpty(shipping_status))
				{
					return "(Shipment Status: " + Utilities.ToTitleCase(shipping_status) + ")";
				}
				return "";
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<FileSummary> current_media_files
		{
			get
			{
				// Reconciles the stored media_files list with the files the current answers point
				// to. Stored entries that are no longer gathered are dropped, and newly gathered
				// files are appended. Entries that survive keep their stored state, such as upload
				// flags. FileSummary.Comparer decides which entries match. The getter writes
				// media_files back, so reading it updates the stored list.
				List<FileSummary> current_media = GatherMedia();
				media_files = (media_files ?? new List<FileSummary>());
				List<FileSummary> files = media_files.ToList();
				files.RemoveAll((FileSummary x) => !current_media.Contains(x, new FileSummary.Comparer()));
				List<FileSummary> new_media = (from x in current_media
											   where !files.Contains(x, new FileSummary.Comparer())
											   select x).ToList();
				files.AddRange(new_media);
				media_files = files.ToList();

				// A new list is returned, so callers that add or remove entries do not change
				// media_files, although the FileSummary objects themselves are shared.
				return media_files.ToList();
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public long response_size_bytes => GetMediaToUpload(S3Utilities.MediaUploadRule.ALL).Sum((FileSummary x) => Convert.ToInt64(x.size_megabytes * 1000.0 * 1000.0));
		[Newtonsoft.Json.JsonIgnore]
		public bool has_updated_data => last_answered_at >= data_uploaded_date;
		[Newtonsoft.Json.JsonIgnore]
		public string place_assignment_id
		{
			get
			{
				if(place != null)
				{
					return place.assignment_non_null._id;
				}
				return string.Empty;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> recommended_and_unassigned_places => (from x in places.AsNotNull()
																	  where x != null && !x.is_assigned && x.is_recommended && (App.Responses == null || !App.Responses.Contains(this, x, x.assignment_non_null))
																	  select x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> requested_places => (from x in places.AsNotNull()
													 where x != null && x.is_requested
													 select x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public bool is_geo_hidden => is_linear && geo_required && (silent_geotriggers || !geo_triggered);
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> expired_places
		{
			get
			{
				// A place is expired when it has an expiration, no assigned time left, is still
				// assigned, and is not waiting on a shipment. A null places list gives an empty
				// list, not null.
				List<PlaceModel> result = ((places != null) ? places.Where((PlaceModel x) => x.has_expiration && x.assigned_time_remaining <= TimeSpan.FromSeconds(0.0) && x.assignment_non_null.is_assigned && !x.is_awaiting_shipment).ToList() : null);
				if(result == null)
				{
					result = new List<PlaceModel>();
				}
				return result;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<SurveyPlace> survey_places
		{
			get
			{
				// A response copy, which has a place set, yields one pair. A survey yields one
				// pair per non-null place.
				if(place != null)
				{
					return new List<SurveyPlace>
				{
					new SurveyPlace { place = place, survey = this }
				};
				}
				if(places == null)
				{
					return new List<SurveyPlace>();
				}
				return Utilities.ForEach((from x in places.AsNotNull()
										  where x != null
										  select x), (PlaceModel x) => new SurveyPlace
										  {
											  place = x,
											  survey = this
										  });
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> available_places => (from x in places.AsNotNull()
													 where x.assignment_non_null.is_available
													 select x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public bool available_places_nearby
		{
			get
			{
				// FlatEarth is compared against 20 times MilesToMeters, so any available place
				// within 20 miles of App.Position counts.
				return available_places.Any((PlaceModel p) => PlaceModel.FlatEarth(App.Position, p) < 20.0 * PlaceModel.MilesToMeters);
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool should_force_upload
		{
			get
			{
				if(place != null)
				{
					return place.assignment_non_null.should_force_upload;
				}
				return false;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool should_location_listen
		{
			get
			{
				// Only a response with a place that is not yet marked for upload keeps listening,
				// and only for LOCATION_LISTEN_SPAN (12 hours) after started_at, measured in UTC.
				if(place != null && !should_upload)
				{
					return started_at.Add(LOCATION_LISTEN_SPAN) >= DateTime.UtcNow;
				}
				return false;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool media_uploaded => (from x in current_media_files.AsNotNull()
									   select x.is_uploaded || x.is_not_found).All((bool x) => x);
		[Newtonsoft.Json.JsonIgnore]
		public bool thumbnails_uploaded => (from x in current_media_files.AsNotNull()
											where x.has_thumbnail
											select x.is_uploaded || x.GetThumbnailFile().is_uploaded).All((bool x) => x);
		[Newtonsoft.Json.JsonIgnore]
		public bool is_uploaded => data_uploaded && media_uploaded;
		[Newtonsoft.Json.JsonIgnore]
		public bool has_javascript_transition => (from x in sections.AsNotNull()
												  where x != null && x.transitions.HasItems() && x.transitions.Any((TransitionModel y) => y != null && y.compiled_logic.IsValid())
												  select x).Any();
		[Newtonsoft.Json.JsonIgnore]
		public List<ResponseAction> other_actions => (from x in ResponseAction.Actions
													  where x.isAvailable(this)
													  select x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public TimeSpan visit_validation_timer
		{
			get
			{
				// Adds up the time spent inside the geofence since the response began. The start
				// is the later of the first geofence_entered event and the first response_started
				// event, and the result is zero if either event is missing. Events are walked in
				// list order, not sorted.
				if(validation_events == null || !validation_events.HasItems())
				{
					return TimeSpan.FromSeconds(0.0);
				}
				TimeSpan duration_time = default(TimeSpan);
				GeofenceValidationEvent first_entry = validation_events.FirstOrDefault((GeofenceValidationEvent x) => x.event_reason == GeoValidationEventReason.geofence_entered);
				GeofenceValidationEvent first_started = validation_events.FirstOrDefault((GeofenceValidationEvent x) => x.event_reason == GeoValidationEventReason.response_started);
				if(first_entry == null || first_started == null)
				{
					return TimeSpan.FromSeconds(0.0);
				}
				DateTime startTime = (DateTime.Compare(first_started.event_time, first_entry.event_time) < 0) ? first_entry.event_time : first_started.event_time;
				GeofenceValidationEvent last_event = null;
				// This is a deferred query, so each LastOrDefault call below filters the list
				// again.
				IEnumerable<GeofenceValidationEvent> follow_up_events = validation_events.Where((GeofenceValidationEvent x) => DateTime.Compare(x.event_time, startTime) > 0);
				if(follow_up_events.HasItems())
				{
					// Example: entered 10:00, started 10:05, exit 10:20, enter 10:30, exit 10:50.
					// The start is 10:05. The first exit adds 15 min, the 10:30 enter adds
					// nothing, and the 10:50 exit adds 20 min, for 35 min in total. If the list
					// ends on an enter event, the time from it until now is added. With no event
					// after the start, the time from the start until now is returned.
					foreach(GeofenceValidationEvent follow_up_event in follow_up_events)
					{
						if(last_event == null && !follow_up_event.is_enter_event)
						{
							duration_time = duration_time.Add(follow_up_event.event_time - startTime);
						}
						else if(last_event != null && last_event.is_enter_event && !follow_up_event.is_enter_event)
						{
							duration_time = duration_time.Add(follow_up_event.event_time - last_event.event_time);
						}
						else if(last_event != null && last_event.is_enter_event && follow_up_event == follow_up_events.LastOrDefault())
						{
							duration_time = duration_time.Add(DateTime.UtcNow - last_event.event_time);
						}
						else if(follow_up_event.is_enter_event && follow_up_event == follow_up_events.LastOrDefault())
						{
							duration_time = duration_time.Add(DateTime.UtcNow - follow_up_event.event_time);
						}
						// A response_done event ends the count after any interval it closes has
						// been added. Later events are ignored.
						if(follow_up_event.event_reason == GeoValidationEventReason.response_done)
						{
							break;
						}
						// last_event moves only when the state flips between enter and non-enter,
						// so a run of repeated enters is measured from its first event.
						if(last_event == null || follow_up_event.is_enter_event != last_event.is_enter_event)
						{
							last_event = follow_up_event;
						}
					}
					return duration_time;
				}
				duration_time = duration_time.Add(DateTime.UtcNow - startTime);
				return duration_time;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string visit_validation_timer_string => visit_validation_timer.ToString("hh\\:mm\\:ss");
		[Newtonsoft.Json.JsonIgnore]
		public FormattedString visit_validation_timer_status
		{
			get
			{
				// The status comes from the last event in the list: "Response Done", "Running" for
				// an enter-type event, or "Stopped" otherwise. A missing first entry or start
				// event also shows "Stopped".
				FormattedString result = new FormattedString();
				GeofenceValidationEvent first_entry = validation_events?.FirstOrDefault((GeofenceValidationEvent x) => x.event_reason == GeoValidationEventReason.geofence_entered);
				GeofenceValidationEvent first_started = validation_events?.FirstOrDefault((GeofenceValidationEvent x) => x.event_reason == GeoValidationEventReason.response_started);
				if(first_entry == null || first_started == null)
				{
					result.Spans.Add(new Span
					{
						Text = "Stopped (Not in Geofence)",
						ForegroundColor = UI.Red
					});
				}
				else if(validation_events.LastOrDefault().event_reason == GeoValidationEventReason.response_done)
				{
					result.Spans.Add(new Span
					{
						Text = "Response Done",
						ForegroundColor = UI.DarkGrey
					});
				}
				else if(validation_events.LastOrDefault().is_enter_event)
				{
					result.Spans.Add(new Span
					{
						Text = "Running",
						ForegroundColor = UI.Green
					});
				}
				else
				{
					result.Spans.Add(new Span
					{
						Text = "Stopped (Not in Geofence)",
						ForegroundColor = UI.Red
					});
				}
				return result;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string pretty_short_description => (!string.IsNullOrEmpty(short_description)) ? Regex.Replace(short_description, "<.*?>", string.Empty) : string.Empty;
		[Newtonsoft.Json.JsonIgnore]
		public string full_description => description.OnNullOrWhiteSpace(short_description);
		[Newtonsoft.Json.JsonIgnore]
		public string truncated_short_description
		{
			get
			{
				// Uses short_description, or description when that is empty. Tags are stripped
				// first, then text longer than 240 characters is cut to 240 and "..." is appended.
				string text = short_description.OnNullOrEmpty(description);
				if(text.IsValid())
				{
					text = Regex.Replace(text, "<.*?>", string.Empty);
				}
				if(text.IsValid() && text.Length > 240)
				{
					text = text.Substring(0, 240) + "...";
				}
				return text;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Color color
		{
			get
			{
				if(place == null || place.assignment_non_null.progress != ResponseProgress.ready_for_upload)
				{
					return UI.Black;
				}
				return UI.Highlight;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string response_title
		{
			get
			{
				// A place whose id is the empty GUID is treated as no place. With a real place, a
				// title of 9 or more characters is shortened: "Shelf Audit Q3" at "Main St" gives
				// "Shelf Au...Main St". Shorter titles use the full "title - location" form.
				if(place != null && place._id != Guid.Empty.ToString())
				{
					if(!title.IsValid() || title.Length < 9)
					{
						return response_title_full;
					}
					return title.Substring(0, 8) + "..." + place.location_name;
				}
				return title;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string response_title_full
		{
			get
			{
				if(place != null && place._id != Guid.Empty.ToString())
				{
					return $"{title} - {place.location_name}";
				}
				return title;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool has_places => place_count > 0;
		[Newtonsoft.Json.JsonIgnore]
		public int place_count
		{
			get
			{
				// Counts the survey's own place ids plus the place ids of its active responses.
				// These are de-duplicated except when the title is "Recommended Jobs". When
				// App.Responses is null, the count covers places only, with no de-duplication.
				IEnumerable<string> place_ids = from x in places.AsNotNull()
												select x?._id;
				if(App.Responses != null)
				{
					IEnumerable<string> response_place_ids = from x in active_responses
															 where x.place != null
															 select x.place._id;
					place_ids = place_ids.Concat(response_place_ids);
					if(title != "Recommended Jobs")
					{
						place_ids = place_ids.Distinct();
					}
				}
				return place_ids.Count();
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public int count_active_responses => active_responses.Count;
		[Newtonsoft.Json.JsonIgnore]
		public bool has_active_responses => active_responses.HasItems();
		[Newtonsoft.Json.JsonIgnore]
		public List<SurveyModel> active_responses
		{
			get
			{
				// Selects the active responses whose _id equals this survey's _id. A new list is
				// built on each read, and several count properties read it again.
				if(App.Responses == null)
				{
					return new List<SurveyModel>();
				}
				return (from x in App.Responses.active_responses
						where x != null && x._id == _id
						select x).ToList();
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> assigned_places => (from x in places.AsNotNull()
													where x.assignments_non_null.Any((AssignmentModel y) => y.is_assigned)
													select x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<AssignmentModel> assignments => (from x in places.AsNotNull()
													 where x.assignments.HasItems()
													 select x.assignments.Where((AssignmentModel y) => y != null && y._id.IsValid() && y.is_assigned)).SelectMany((IEnumerable<AssignmentModel> x) => x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<AssignmentModel> assignments_and_requests => (from x in places.AsNotNull()
																  where x.assignments.HasItems()
																  select x.assignments.Where((AssignmentModel y) => y != null && y._id.IsValid() && (y.is_assigned || y.is_requested))).SelectMany((IEnumerable<AssignmentModel> x) => x).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> non_active_response_places
		{
			get
			{
				IEnumerable<string> active_place_ids = from x in active_response_places
													   select x._id;
				return (from x in places.AsNotNull()
						where x != null && !active_place_ids.Contains(x._id)
						select x).ToList();
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<PlaceModel> active_response_places => (from x in active_responses
														   where x.place != null
														   select x.place).ToList();
		[Newtonsoft.Json.JsonIgnore]
		public int count_in_progress => active_responses.Count((SurveyModel x) => !x.should_upload);
		[Newtonsoft.Json.JsonIgnore]
		public int count_completed => active_responses.Count((SurveyModel x) => x.should_upload);
		/// <summary>
		/// Assigned place ids that have no active response. Except is a set difference, so repeated
		/// ids count once.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public int count_reserved => assigned_places.Select((PlaceModel x) => x._id).Except(active_response_places.Select((PlaceModel x) => x._id)).Count();
		[Newtonsoft.Json.JsonIgnore]
		public int count_requested => Enumerable.Count(places.AsNotNull(), delegate (PlaceModel x)
		{
			bool result;
			if(Enumerable.Any(x.assignments_non_null, (AssignmentModel y) => y.is_requested))
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		});
		[Newtonsoft.Json.JsonIgnore]
		public string subtitleA
		{
			get
			{
				// Returns nothing for linear surveys or surveys without places. A places list of
				// exactly 100 shows the "More than 100" text. Otherwise place_count is shown, for
				// example "1 store available" or "3 stores available".
				if(!has_places || is_linear)
				{
					return string.Empty;
				}
				if(places.HasItems() && places.Count == 100)
				{
					return "More than 100 stores available";
				}
				int count = place_count;
				return $"{count} store{((count == 1) ? "" : "s")} available";
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public string subtitleB
		{
			get
			{
				string subtitle = "";
				if(!has_places || is_linear)
				{
					// Linear and place-less surveys show the state of their first active response
					// only.
					SurveyModel survey = active_responses.FirstOrDefault();
					if(survey != null)
					{
						if(survey.should_upload)
						{
							subtitle += "Ready For Upload";
						}
						else
						{
							subtitle += "In Progress";
						}
					}
					return subtitle;
				}
				// Non-zero counts are joined with " - " in this fixed order. For example, 2 in
				// progress and 1 reserved give "2 in progress - 1 assigned".
				List<Tuple<int, string>> statuses = new List<Tuple<int, string>>();
				statuses.Add(new Tuple<int, string>(count_in_progress, "in progress"));
				statuses.Add(new Tuple<int, string>(count_completed, "ready for upload"));
				statuses.Add(new Tuple<int, string>(count_reserved, "assigned"));
				statuses.Add(new Tuple<int, string>(count_requested, "requested"));
				foreach(Tuple<int, string> status in statuses)
				{
					if(status.Item1 != 0)
					{
						if(!string.IsNullOrEmpty(subtitle))
						{
							subtitle += " - ";
						}
						subtitle += $"{status.Item1} {status.Item2}";
					}
				}
				return subtitle;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Color learning_center_title_color
		{
			get
			{
				if(is_read)
				{
					return UI.PlaceholderGrey;
				}
				return UI.Green;
			}
		}
		/// <summary>
		/// Builds the list of places shown for this survey. It starts with the places of active
		/// responses, then adds places from the matching survey in App.Surveys that are not present
		/// yet. When placePerSlot is false, places that have slots are added even if present. With
		/// placePerSlot set, or for a place without slots, one clone is added per assignment not
		/// yet listed. Example: place P with assignments A1 (active) and A2 and no responses gives
		/// P plus a clone of P carrying A2.
		/// </summary>
		public List<PlaceModel> CombinedPlaces(bool placePerSlot = true)
		{
			// active_response_places builds a new list, so the adds below do not touch any
			// response.
			List<PlaceModel> combined_places = active_response_places;
			List<string> combined_place_ids = (from x in combined_places
											   select x._id).ToList();
			List<string> assignment_ids = (from x in combined_places
										   where x != null && !string.IsNullOrEmpty(x.assignment_non_null._id)
										   select x.assignment_non_null._id).ToList();
			if(App.Surveys != null)
			{
				SurveyModel survey = App.Surveys.surveys.AsNotNull().FirstOrDefault((SurveyModel x) => x._id == _id);
				if(survey != null)
				{
					foreach(PlaceModel place in survey.places.AsNotNull())
					{
						if(!combined_places.Any((PlaceModel x) => x._id == place._id) || (!placePerSlot && place.assignment_slots.HasItems()))
						{


							combined_places.Add(place);
							combined_place_ids.Add(place._id);
							if(!string.IsNullOrEmpty(place.assignment_non_null._id) && !assignment_ids.Contains(place.assignment_non_null._id))
							{
								assignment_ids.Add(place.assignment_non_null._id);
							}


							if(placePerSlot && place.assignment_non_null._id.IsValid())
							{
								// The slot is written onto the PlaceModel held by App.Surveys, so
								// other readers of that survey see it too.
								place.assignment_slot = place.assignment_slots.AsNotNull().FirstOrDefault((AssignmentSlotModel x) => x != null && x.assignment_id == place.assignment_non_null._id);
							}
							else
							{
								place.assignment_slot = null;
							}


						}


						if(!place.assignment_slots.HasItems() || placePerSlot)
						{


							foreach(AssignmentModel assignment in place.assignments.AsNotNull())
							{
								if(!string.IsNullOrEmpty(assignment._id) && !assignment_ids.Contains(assignment._id))
								{
									// Each extra entry carries one assignment as
									// active_assignment, plus the slot that names that assignment,
									// if there is one.
									PlaceModel clone = Utilities.Clone(place);
									clone.active_assignment = assignment;
									clone.assignment_slot = clone.assignment_slots.AsNotNull().FirstOrDefault((AssignmentSlotModel x) => x != null && x.assignment_id == assignment._id);
									combined_places.Add(clone);
									assignment_ids.Add(assignment._id);
								}
							}
						}
					}
				}
			}
			return combined_places;
		}
		[Newtonsoft.Json.JsonIgnore]
		public ObservableCollection<PlaceModel> combined_ordered_places
		{
			get
			{
				// Order: assigned entries first, then places with a response, then enabled ones,
				// then requested ones without a line before requested ones with a line.
				// Ready-for-upload entries sink below the rest at that level, then entries neither
				// requested nor lined come next, and nearer places come first. At least 50 entries
				// are kept, or more when there are more assigned places; for example, 60 assigned
				// places keep 60.
				ObservableCollection<PlaceModel> result = new ObservableCollection<PlaceModel>();
				List<PlaceModel> combined_places = CombinedPlaces(false);
				if(combined_places.HasItems())
				{
					var assignedPlaceCount = combined_places.Count((PlaceModel place) => place.assignment_non_null.is_assigned);
					result = new ObservableCollection<PlaceModel>((from x in combined_places
																   orderby x.assignment_non_null.is_assigned || x.is_assigned_child_slot descending,
																   x.has_response descending,
																   x.is_enabled descending,
																   x.assignment_non_null.is_requested && !x.assignment_non_null.has_line || x.is_requested_child_slot descending,
																   x.assignment_non_null.is_requested && x.assignment_non_null.has_line descending,
																   (x.assignment_non_null.progress != ResponseProgress.ready_for_upload) ? 0 : 1,
																   !x.assignment_non_null.is_requested && !x.assignment_non_null.has_line descending,
																   PlaceModel.FlatEarth(App.Position, x)
																   select x).Take(Math.Max(50, assignedPlaceCount)));
				}
				return result;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionTarget> transition_sections => (from x in sections.AsNotNull()
															   where x != null && (x.type == "normal" || x.type == "inventory")
															   select x).Cast<ITransitionTarget>().ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionValueProvider> transition_questions => (from x in sections.AsNotNull()
																	   where x != null && x.visible_questions.HasItems()
																	   select x.visible_questions).SelectMany((IEnumerable<QuestionModel> x) => x).Cast<ITransitionValueProvider>().ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionAnswer> transition_answers => (from x in TransitionUtilities.CompileAnswers(this).AsNotNull()
															  select x).Cast<ITransitionAnswer>().ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionAttribute> transition_attributes => ((place != null && place.project_place_attributes != null) ? (from x in place.project_place_attributes
																																 select x).Cast<ITransitionAttribute>().ToList() : new List<ITransitionAttribute>());
		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionTarget> transition_dynamic_rewards => (from x in dynamic_rewards.AsNotNull()
																	  where x != null
																	  select x).Cast<ITransitionTarget>().ToList();
		[Newtonsoft.Json.JsonIgnore]
		public List<IValueTarget> value_dynamic_rewards => (from x in dynamic_rewards.AsNotNull()
															where x != null
															select x).Cast<IValueTarget>().ToList();
		[Newtonsoft.Json.JsonIgnore]
		public CustomPage display_page
		{
			get
			{
				// Message surveys take precedence, then linear or place-less surveys. Other
				// surveys get the place-based SurveyPage.
				if(is_msg)
				{
					return new MessagePage(this);
				}
				if(is_linear || !has_places)
				{
					return new SurveyPage_NoPlaces(this);
				}
				return new SurveyPage(this, false, false);
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public Page response_page
		{
			get
			{
				if(is_linear)
				{
					return new ResponsePage_Linear(this);
				}
				return new ResponsePage(this);
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool should_remind_upload
		{
			get
			{
				// Revisions remind only when the assignment has a revision expiration. Otherwise a
				// reminder is due for an expired place, a forced upload, or a stale response not
				// yet marked for upload.
				if(place == null)
				{
					return false;
				}
				if(is_revision && !place.assignment_non_null.has_revision_expiration)
				{
					return false;
				}
				return place.is_expired || should_force_upload || (!should_upload && is_stale);
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public bool is_stale
		{
			get
			{
				// Revisions are never stale. An unanswered response goes stale 4 hours after
				// started_at, and an answered one 4 hours after its last answer, both measured
				// against UtcNow.
				if(is_revision)
				{
					return false;
				}
				if(last_answered_at == default(DateTime))
				{
					if(started_at != default(DateTime))
					{
						return DateTime.UtcNow.CompareTo(started_at.Add(STALE_SPAN)) > 0;
					}
					return false;
				}
				return DateTime.UtcNow.CompareTo(last_answered_at.Add(STALE_SPAN)) > 0;
			}
		}
		[Newtonsoft.Json.JsonIgnore]
		public CustomDimension[] ga_dimensions => CustomDimension.GetModelDimensions(this).ToArray();
		[Newtonsoft.Json.JsonIgnore]
		public Dictionary<string, string> computed_shims { get; set; }
		#endregion

		#region methods
		/// <summary>
		/// Counts the required questions still unanswered in the visible sections and passes the
		/// count to callback. The count arrives only after WithVisibleSections finishes its
		/// callback chain, which may happen later.
		/// </summary>
		public void WithRequiredAndUnansweredCount(Action<int> callback)
		{
			WithVisibleSections(delegate (List<SectionModel> visibleSections)
			{
				if(callback != null)
				{
					int unanswered_inventory_count = 0;
					List<QuestionModel> unanswered_questions = new List<QuestionModel>();
					foreach(SectionModel section in visibleSections.AsNotNull())
					{


						if(section.is_inventory)
						{


							// shown_in_sections is filled by
							// SetInventoryItemVisibilityForSections, which runs earlier in the
							// same WithVisibleSections chain. Because of that order, the items
							// counted here match the section's current filters.
							var invExtension = this.inventory_template?.items.AsNotNull().Where(x => x.shown_in_sections.AsNotNull().Contains(section.key)).ToList();

							var inv_answers = invExtension.AsNotNull().SelectMany((InventoryItemModel x) => x.answers.AsNotNull());
							int inv_no_answers_amt = invExtension.AsNotNull().Count((InventoryItemModel x) => !x.answers.HasItems());
							IEnumerable<QuestionModel> inv_required_questions = from q in section.visible_questions
																				where q.response_type != "readonly" && q.is_required
																				select q;

							// Each shown item without any answers counts once per required
							// question. Example: 3 shown items, 1 of them unanswered, and 2
							// required questions add 2.
							unanswered_inventory_count += inv_no_answers_amt * inv_required_questions.Count();
							foreach(QuestionModel q in inv_required_questions.AsNotNull())
							{
								// An existing answer counts as blank when its value is not a
								// non-empty string, it has no string-array value, and it is not
								// flagged as not carried or out of stock.
								unanswered_inventory_count += inv_answers.Count((AnswerModel x) => x.question_id == q._id && string.IsNullOrEmpty(x.value as string) && x.valueToStringArray == null && !x.disabled_not_carried && !x.disabled_out_of_stock);
							}
							continue;


						}

						unanswered_questions.AddRange(from q in section.visible_questions
													  where q.response_type != "readonly" && !q.isAnswered
													  select q);
					}

					int num = unanswered_questions.Count((QuestionModel q) => q.is_required) + unanswered_inventory_count;

					callback(num);
				}
			});
		}


		/// <summary>
		/// Chooses the asynchronous JavaScript evaluation when it is preferred and at least one
		/// compiled transition exists; otherwise it uses the synchronous evaluation. Both paths
		/// mark is_currently_shown on all sections, then set question visibility, inventory item
		/// visibility and shims, in that order, before callback receives the visible sections.
		/// Shims and inventory counts depend on the visibility set before them.
		/// </summary>
		public void WithVisibleSections(Action<List<SectionModel>> callback)
		{
			if(callback == null)
			{
				return;
			}


			// The shared IWwwHelper is resolved once from DependencyService as a global instance
			// and kept on App for later calls.
			App.WebHelper = App.WebHelper ?? DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
			if(prefer_javascript_transitions && has_javascript_transition)
			{
				SurveyTransitions.FindActiveTargetsCallback(App.WebHelper, transition_sections, transition_answers, transition_attributes, delegate (List<ITransitionTarget> visible_targets)
				{
					IEnumerable<string> visible_target_keys = from x in visible_targets.AsNotNull()
															  select x.key;
					List<SectionModel> visible_sections = (from x in sections.AsNotNull()
														   where visible_target_keys.Contains(x.key)
														   select x).ToList();
					sections.AsNotNull().ForEach(delegate (SectionModel s)
					{
						s.is_currently_shown = visible_sections.Contains(s);
					});
					SetQuestionVisibilityForSections(visible_sections, delegate
					{
						SetInventoryItemVisibilityForSections(visible_sections, delegate
						{
							ComputeShimsForSections(visible_sections, delegate
							{
								callback(visible_sections);

							});

						});

					});
				});
			}
			else
			{
				List<ITransitionTarget> active_targets = SurveyTransitions.FindActiveTargets(transition_sections, transition_questions, transition_answers, transition_attributes);
				IEnumerable<string> visible_target_keys = from x in active_targets.AsNotNull()
														  select x.key;
				List<SectionModel> visible_sections = (from x in sections.AsNotNull()
													   where visible_target_keys.Contains(x.key)
													   select x).ToList();
				sections.AsNotNull().ForEach(delegate (SectionModel s)
				{
					s.is_currently_shown = visible_sections.Contains(s);
				});
				SetQuestionVisibilityForSections(visible_sections, delegate
				{
					SetInventoryItemVisibilityForSections(visible_sections, delegate
					{
						ComputeShimsForSections(visible_sections, delegate
						{
							callback(visible_sections);

						});

					});

				});
			}
		}


		/// <summary>
		/// Without non-zero dynamic rewards, the callback gets an empty list right away. Otherwise
		/// the rewards whose transitions pass are stored in enabled_dynamic_rewards, which
		/// CreateResponse sends, and are then handed to callback.
		/// </summary>
		public void WithActiveDynamicRewards(Action<List<DynamicRewardModel>> callback)
		{
			if(callback == null)
				return;

			if(!has_dynamic_reward)
			{
				callback(new List<DynamicRewardModel>());
				return;
			}

			App.WebHelper = App.WebHelper ?? DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
			SurveyTransitions.FindActiveTargetsCallback(App.WebHelper, transition_dynamic_rewards, transition_answers, transition_attributes, delegate (List<ITransitionTarget> visible_targets)
			{
				IEnumerable<string> visible_target_keys = from x in visible_targets.AsNotNull()
														  select x.key;
				List<DynamicRewardModel> active_dynamic_rewards = (from x in dynamic_rewards.AsNotNull()
																   where visible_target_keys.Contains(x.key)
																   select x).ToList();

				this.enabled_dynamic_rewards = new List<DynamicRewardModel>(active_dynamic_rewards);


				callback(active_dynamic_rewards);

			});

		}


		public void WithDynamicRewardCents(Action<int> callback)
		{
			if(callback == null)
				return;


			// base_reward_cents is the starting value. The dynamic reward values are evaluated
			// against the current answers and place attributes, and the resulting cents arrive
			// through callback.
			SurveyTransitions.FindActiveValueCentsCallback(this.base_reward_cents, App.WebHelper, this.value_dynamic_rewards, this.transition_answers, this.transition_attributes, callback);
		}


		/// <summary>
		/// The sections parameter hides the sections property inside this method. A question is
		/// marked hidden when its key is not among the visible targets. With a context_product_id,
		/// each section also records the ids of that product's visible questions.
		/// </summary>
		public void SetQuestionVisibilityForSections(List<SectionModel> sections, Action callback, string context_product_id = null)
		{
			if(callback == null)
				return;

			App.WebHelper = App.WebHelper ?? DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
			SurveyTransitions.FindActiveTargetsCallback(App.WebHelper, (from x in sections.AsNotNull().SelectMany((SectionModel x) => x.questions)
																		select x).Cast<ITransitionTarget>().ToList(), transition_answers, transition_attributes, context_product_id, delegate (List<ITransitionTarget> visible_targets)
																		{
																			IEnumerable<string> visible_target_keys = from x in visible_targets.AsNotNull()
																													  select x.key;
																			foreach(SectionModel section in sections.AsNotNull())
																			{
																				foreach(QuestionModel question in section.questions.AsNotNull())
																				{
																					question.is_transition_hidden = !visible_target_keys.Contains(question.key);
																				}
																				if(context_product_id.IsValid())
																				{
																					if(section.product_questions == null)
																					{
																						section.product_questions = new Dictionary<string, List<string>>();
																					}
																					// Removing the key before adding it replaces an
																					// older entry for the same product without
																					// Dictionary.Add failing on a duplicate key.
																					if(section.product_questions.ContainsKey(context_product_id))
																					{
																						section.product_questions.Remove(context_product_id);
																						section.product_questions.Add(context_product_id, (from x in section.questions.AsNotNull()
																																		   where !x.is_transition_hidden
																																		   select x._id).ToList());
																					}
																					else
																					{
																						section.product_questions.Add(context_product_id, (from x in section.questions.AsNotNull()
																																		   where !x.is_transition_hidden
																																		   select x._id).ToList());
																					}
																				}
																			}


																			callback();

																		});
		}


		/// <summary>
		/// Recomputes which inventory items each inventory section shows by writing section keys
		/// into each item's shown_in_sections. User-added items are always included. One
		/// TaskCompletionSource per section lets the JavaScript path finish before callback runs.
		/// This is async void, so callers continue before it completes and learn of completion only
		/// through callback.
		/// </summary>
		public async void SetInventoryItemVisibilityForSections(List<SectionModel> sections, Action callback)
		{
			if(inventory_template != null)
			{
				List<IFilterTarget> items = (from x in inventory_template.items.AsNotNull()
											 select x).Cast<IFilterTarget>().ToList();
				List<Task> tasks = new List<Task>();
				App.WebHelper = App.WebHelper ?? DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
				foreach(SectionModel s in from x in sections.AsNotNull()
										  where x.is_inventory
										  select x)
				{
					TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
					tasks.Add(tcs.Task);
					// The section's key is cleared from every item first, so running the method
					// again does not pile up old keys.
					inventory_template.items.AsNotNull().ForEach(y => y.shown_in_sections?.RemoveAll(k => k == s.key));
					if(!s.inventory_item_filters.HasItems())
					{
						// A section with no filters shows all template items.
						inventory_template?.items.AsNotNull().ForEach(delegate (InventoryItemModel y)
						{
							if(y.shown_in_sections == null)
							{
								y.shown_in_sections = new List<string>();
							}
							y.shown_in_sections.Add(s.key);
						});
					}


					if(prefer_javascript_filters)
					{
						SurveyTransitions.FilterItemsCallback(App.WebHelper, s.inventory_item_filters, items, transition_answers, transition_attributes, delegate (List<IFilterTarget> filtered_targets)
						{
							List<InventoryItemModel> filtered_items = (from x in filtered_targets.AsNotNull()
																	   select x).Cast<InventoryItemModel>().ToList();
							if(inventory_template.items.Any((InventoryItemModel x) => x.is_user_added_item))
							{
								filtered_items.AddRange(from x in inventory_template.items
														where x.is_user_added_item
														select x);
							}
							filtered_items.ForEach(delegate (InventoryItemModel y)
							{
								if(y.shown_in_sections == null)
								{
									y.shown_in_sections = new List<string>();
								}
								y.shown_in_sections.Add(s.key);
							});
							tcs.TrySetResult(true);
						});
						// On the JavaScript path, the section's task completes inside the filter
						// callback, not in the loop.
						continue;
					}
					List<InventoryItemModel> result = (from x in SurveyTransitions.FilterItems(s.inventory_item_filters, items, transition_questions, transition_answers, transition_attributes).AsNotNull()
													   select x).Cast<InventoryItemModel>().ToList();
					if(inventory_template.items.Any((InventoryItemModel x) => x.is_user_added_item))
					{
						result.AddRange(from x in inventory_template.items
										where x.is_user_added_item
										select x);
					}
					result.ForEach(delegate (InventoryItemModel y)
					{
						if(y.shown_in_sections == null)
						{
							y.shown_in_sections = new List<string>();
						}
						y.shown_in_sections.Add(s.key);
					});
					tcs.TrySetResult(true);
				}


				// Tasks from the synchronous path are already complete, so this waits only on the
				// JavaScript filter callbacks.
				await Task.WhenAll(tasks);

				callback();


			}
			else
			{

				callback();
			}


		}


		public void ComputeShimsForSections(List<SectionModel> sections, Action callback, string context_product_id = null)
		{
			if(callback == null)
			{
				return;
			}


			App.WebHelper = App.WebHelper ?? DependencyService.Get<IWwwHelper>(DependencyFetchTarget.GlobalInstance);
			SurveyTransitions.EvaluateTargetsCallback(App.WebHelper, (from x in sections.AsNotNull().SelectMany((SectionModel x) => x.questions)
																	  select x).Cast<IShimTarget>().ToList(), transition_answers, context_product_id, delegate (Dictionary<string, string> shims)
																	  {
																		  // The whole shim dictionary is replaced with the
																		  // newly evaluated one on each call.
																		  computed_shims = shims;
																		  callback();

																	  });
		}
		public bool MatchesResponse(ResponseModel response)
		{
			// Survey ids must match. The place id and the assignment id must each be equal or both
			// empty. Example: a survey with no place and a response with an empty place_id match
			// on place. The non-short-circuit & operator evaluates all three parts.
			bool survey_match = _id == response.survey_id;
			bool place_match = ((string.IsNullOrEmpty(place?._id) && string.IsNullOrEmpty(response.place_id)) || place?._id == response.place_id);
			bool assignment_match = ((string.IsNullOrEmpty(place?.assignment_non_null._id) && string.IsNullOrEmpty(response.assignment_id)) || place?.assignment_non_null._id == response.assignment_id);
			return survey_match & place_match & assignment_match;
		}

		public List<AttachmentModel> FilteredAttachments(PlaceModel place)
		{
			// Without a place brand, this returns the attachments list itself. Otherwise it
			// returns a new list of attachments for that brand or with no banner, and null when
			// attachments is null.
			if(place == null || string.IsNullOrEmpty(place.brand))
			{
				return attachments;
			}
			return attachments?.Where((AttachmentModel x) => x.store_banner == place.brand || string.IsNullOrEmpty(x.store_banner)).ToList();
		}


		public async void ClearMedia()
		{
			// Deletes each gathered media file and the "min-"-prefixed file beside it from
			// PCLStorage local storage. Failures on a single file are tracked as warnings, and the
			// outer catch swallows anything else. This is async void, so callers cannot await it.
			string[] medias = GatherMedia().Select((FileSummary x) => x.local_path).ToArray();
			try
			{
				if(FileSystem.Current.LocalStorage != null)
				{
					foreach(string media in medias)
					{
						if((await FileSystem.Current.LocalStorage.CheckExistsAsync(media, default(System.Threading.CancellationToken))).Equals(ExistenceCheckResult.FileExists))
						{
							var delete_file = await FileSystem.Current.LocalStorage.GetFileAsync(media, default(System.Threading.CancellationToken));

							try
							{

								delete_file.DeleteAsync(default(System.Threading.CancellationToken));
							}
							catch(Exception e)
							{
								TrackingHelper.TrackHandledException(new Exception("Failed deleting file", e), new Dictionary<string, string>
								{
									{
										"call",
										"clear_media"
									},
									{
										"file",
										delete_file?.Name
									}
								}, TrackingHelper.ExceptionSeverity.WARNING);
							}
						}
						if((await FileSystem.Current.LocalStorage.CheckExistsAsync("min-" + media, default(System.Threading.CancellationToken))).Equals(ExistenceCheckResult.FileExists))
						{
							var delete_file = await FileSystem.Current.LocalStorage.GetFileAsync("min-" + media, default(System.Threading.CancellationToken));

							try
							{

								delete_file.DeleteAsync(default(System.Threading.CancellationToken));
							}
							catch(Exception e)
							{
								TrackingHelper.TrackHandledException(new Exception("Failed deleting file", e), new Dictionary<string, string>
								{
									{
										"call",
										"clear_media_min"
									},
									{
										"file",
										delete_file?.Name
									}
								}, TrackingHelper.ExceptionSeverity.WARNING);
							}
						}
					}
				}


			}
			catch(Exception)
			{
			}
		}
		public void MigrateFrom(SurveyModel other)
		{
			// Copies four client-side flags from other, then migrates each place that has a
			// counterpart with the same id. Places found on only one side are left alone.
			new_timestamp = other.new_timestamp;
			geo_triggered = other.geo_triggered;
			update_available = other.update_available;
			update_request_time_now = other.update_request_time_now;
			if(places.HasItems() && other.places.HasItems())
			{
				foreach(PlaceModel place2 in places)
				{
					if(place2 != null)
					{
						PlaceModel clone = other.places.FirstOrDefault((PlaceModel x) => x != null && x._id == place2._id);
						if(clone != null)
						{
							place2.MigrateFrom(clone);
						}
					}
				}
			}
		}
		/// <summary>
		/// First pass: for each non-choice attribute, "[Key]" is replaced by its value in section
		/// names and descriptions, question text and descriptions, and choice labels. With key
		/// "Store" and value "Downtown", "Visit [Store]" becomes "Visit Downtown". Sections without
		/// questions are skipped. Second pass: choice attributes limit a question's choices to the
		/// listed values.
		/// </summary>
		public void ApplyPlaceAttributes(List<ProjectPlaceAttributesModel> attributes)
		{
			if(!sections.HasItems() || !attributes.HasItems())
			{
				return;
			}
			foreach(ProjectPlaceAttributesModel attr in (from x in attributes
														   where !x.is_choice_attribute
														   select x).ToList())
			{
				foreach(SectionModel section in sections)
				{
					if(section != null && section.questions.HasItems())
					{
						section.name = section.name?.Replace("[" + attr.Key + "]", attr.Value);
						section.description = section.description?.Replace("[" + attr.Key + "]", attr.Value);
						foreach(QuestionModel q in section.questions)
						{
							if(q != null)
							{
								// This runs after the section name substitution, so questions
								// carry the substituted name.
								q.section_name = section.name;
								q.text = q.text?.Replace("[" + attr.Key + "]", attr.Value);
								q.description = q.description?.Replace("[" + attr.Key + "]", attr.Value);
								if(q.choices.HasItems())
								{
									ChoiceModel[] choices = q.choices;
									foreach(ChoiceModel choice in choices)
									{
										choice.label = choice.label?.Replace("[" + attr.Key + "]", attr.Value);
									}
								}
							}
						}
					}
				}
			}
			// Each entry names one question id and one allowed choice value. A question can
			// collect several such values from several attributes.
			List<ProjectPlaceAttributesModel.ChoiceAttributesModel> choice_attributes = (from x in attributes
																						 where x != null && x.is_choice_attribute
																						 select x.choice_attributes).ToList();
			foreach(QuestionModel question2 in (from x in sections.AsNotNull().Where((SectionModel x) => x != null && x.questions.HasItems()).SelectMany((SectionModel x) => x.questions)
												where x != null && x.choices.HasItems()
												select x).ToList())
			{
				List<ChoiceModel> visible_choices = new List<ChoiceModel>();
				foreach(ProjectPlaceAttributesModel.ChoiceAttributesModel choice_attribute in choice_attributes)
				{
					if(question2._id == choice_attribute.choice_question_id)
					{
						ChoiceModel choice2 = question2.choices.FirstOrDefault((ChoiceModel x) => x.value == choice_attribute.choice_value);
						if(choice2 != null)
						{
							visible_choices.Add(choice2);
						}
					}
				}
				// A question without a matching choice attribute keeps all its choices. Otherwise
				// the original choice order is kept and only the listed values remain.
				if(visible_choices.HasItems())
				{
					List<ChoiceModel> list = new List<ChoiceModel>(question2.choices).Where((ChoiceModel x) => visible_choices.Any((ChoiceModel y) => y.value == x.value)).ToList();
					question2.choices = list.ToArray();
				}
			}
		}
		public List<FileSummary> GetMediaToUpload(S3Utilities.MediaUploadRule rule)
		{
			List<FileSummary> result = new List<FileSummary>();
			switch(rule)
			{
				// ALL returns the current files that are not yet uploaded. THUMBNAILS returns
				// thumbnail files only for media that is not uploaded and whose thumbnail is not
				// uploaded either.
				case S3Utilities.MediaUploadRule.ALL:
					// ALL returns files that are not yet uploaded. THUMBNAILS returns thumbnail
					// files only for media that is not uploaded and whose thumbnail is not
					// uploaded either.
					result = current_media_files.AsNotNull().Where((FileSummary x) => !x.is_uploaded).ToList();
					break;
				case S3Utilities.MediaUploadRule.THUMBNAILS:
					result = (from x in current_media_files.AsNotNull()
							  where !x.is_uploaded && x.has_thumbnail && !x.thumbnail_uploaded
							  select x.GetThumbnailFile()).ToList();
					break;
			}
			return result;
		}
		public override async Task<ModelSummary> GetModelSummary()
		{
			ModelSummary summary = new ModelSummary
			{
				title = title,
				source = this,
				subtitle = response_title,
				survey_id = _id,
				place_id = place?._id,
				files = current_media_files
			};
			// Sorts ascending by size_megabytes, so the smallest files come first in the summary.
			summary.files.Sort((FileSummary x, FileSummary y) => (x.size_megabytes != y.size_megabytes) ? ((x.size_megabytes > y.size_megabytes) ? 1 : (-1)) : 0);
			return await Task.FromResult(summary);
		}
		/// <summary>
		/// Packs this response into a ResponseModel for upload. Linear surveys take their status
		/// from the transition logic; others are sent as "pending". app_version is the platform
		/// name followed by " Retail (v", App.Version and ")". The media list holds the local paths
		/// of all gathered files, whether uploaded or not.
		/// </summary>
		public ResponseModel CreateResponse()
		{
			ResponseModel response = new ResponseModel();
			response.user_id = user_id;
			response.survey_id = _id;
			response.assignment_id = place?.assignment_non_null._id;
			response.upload_method = upload_method;
			// An existing response_id is reused, so sending again refers to the same response
			// instead of a new one.
			if(!string.IsNullOrEmpty(response_id))
			{
				response._id = response_id;
			}
			StringBuilder sb = new StringBuilder();
			sb.Append((!App.IsAndroid) ? "iOS" : "Android");
			sb.Append($" Retail (v{App.Version})");
			response.app_version = sb.ToString();
			List<FileSummary> media = GatherMedia();
			response.media = (from x in media
							  select x.local_path).ToList();
			if(place != null)
			{
				response.place_id = place._id;
			}
			if(is_linear)
			{
				response.status = TransitionUtilities.GetStatus(this);
			}
			else
			{
				response.status = "pending";
			}
			response.latitude = latitude;
			response.longitude = longitude;
			response.geo_accuracy = geo_accuracy;
			response.started_at = started_at;
			response.last_answered_at = last_answered_at;
			response.answers = TransitionUtilities.CompileAnswersWithInventoryVisibility(this);
			response.geofence_events = validation_events;
			response.timer_events = timer_events;
			response.enabled_dynamic_rewards = enabled_dynamic_rewards;
			response.removed_survey_media = removed_survey_media;
			response.location_override_reason = location_override_reason;
			return response;
		}
		/// <summary>
		/// Turns a survey into a fresh response for one place and assignment. It clones the survey,
		/// applies place attributes, resets upload state, stamps started_at in UTC and copies the
		/// place with its assignment and slot. It then empties places, narrows the inventory to the
		/// place, pre-builds item answers and, for silent geo validation, seeds the geofence
		/// events.
		/// </summary>
		public SurveyModel CreateResponseSurvey(PlaceModel place, AssignmentModel assignment, UserModel user = null, Position position = null, bool preventInventoryItemAnswerGen = false)
		{
			SurveyModel clone = Utilities.Clone(this);
			clone.ApplyPlaceAttributes(place?.project_place_attributes);
			clone.should_upload = false;
			clone.data_uploaded_date = default(DateTime);
			if(user != null)
			{
				clone.user_id = user._id;
			}
			clone.started_at = DateTime.UtcNow;
			if(place != null)
			{
				clone.place = Utilities.Clone(place);
				clone.place.active_assignment = assignment;
				// The slot chosen on the place, as set by CombinedPlaces, wins. Otherwise the slot
				// naming this assignment is looked up. The slot list is then cleared from the
				// copied place.
				if(place.assignment_slot != null)
				{
					clone.place.response_assignment_slot = place.assignment_slot;
				}
				if(clone.place.response_assignment_slot == null && place.assignment_slots.HasItems() && assignment._id.IsValid())
				{
					AssignmentSlotModel response_assignment_slot = null;
					if(assignment._id.IsValid())
					{
						response_assignment_slot = place.assignment_slots.FirstOrDefault((AssignmentSlotModel x) => x?.assignment_id == assignment._id);
						clone.place.response_assignment_slot = response_assignment_slot;
					}
				}
				clone.place.assignment_slots = null;
			}
			if(position != null)
			{
				clone.latitude = position.Latitude;
				clone.longitude = position.Longitude;
				clone.geo_accuracy = position.Accuracy;
			}
			clone.places = new List<PlaceModel>();
			if(clone.inventory_template != null && clone.inventory_template.items.HasItems() && clone.place != null)
			{
				List<IInventoryFilterItem> inventory_items = (from x in clone.inventory_template.items.AsNotNull()
															  select x).Cast<IInventoryFilterItem>().ToList();
				_ = clone.place;
				ObservableCollectionEx<InventoryItemModel> all_inventory_items = Utilities.Clone(clone.inventory_template.items);
				// The inventory is filtered against the place. The chosen items are taken from a
				// clone of the full item list, matched by _id.
				List<IInventoryFilterItem> filtered_inventory_items = SurveyTransitions.FilterInventoryTemplate(inventory_items, place);
				clone.inventory_template.items = new ObservableCollectionEx<InventoryItemModel>();
				foreach(IInventoryFilterItem item in filtered_inventory_items)
				{
					InventoryItemModel adding_item = all_inventory_items.FirstOrDefault((InventoryItemModel x) => x._id == item._id);
					if(adding_item != null)
					{
						// Items whose needed and filled are both 0 have both set to null, so a
						// zero pair is treated as having no quantities.
						if((int?)adding_item.needed == 0 && (int?)adding_item.filled == 0)
						{
							adding_item.needed = null;
							adding_item.filled = null;
						}


						clone.inventory_template.items.Add(adding_item);


					}


				}
				// An empty inventory is removed unless the survey uses dynamic inventory.
				if(!clone.inventory_template.items.HasItems() && !clone.is_dynamic_inventory)
				{
					clone.inventory_template = null;
				}
				if(clone.sections.HasItems() && clone.sections.Any((SectionModel x) => x.type == "inventory") && clone.inventory_template != null && clone.inventory_template.items.HasItems() && !preventInventoryItemAnswerGen)
				{
					IEnumerable<SectionModel> inventory_sections = from x in clone.sections
																   where x.type == "inventory" && x.questions.HasItems()
																   select x;
					foreach(SectionModel section in inventory_sections)
					{
						foreach(InventoryItemModel item2 in clone.inventory_template.items)
						{
							// The item's current answers are passed in, so with several inventory
							// sections each call builds on the result of the one before it.
							item2.answers = TransitionUtilities.CompileAnswers(section.questions, item2._id, item2.product, item2.answers, item2.barcode).ToArray();
						}
					}
				}
			}
			if(clone.silent_geo_validation_required)
			{
				clone.validation_events = new List<GeofenceValidationEvent>();
				// An entry recorded in App.Surveys within the last 4 hours becomes an entry event
				// at that recorded time. Otherwise the user counts as inside when App.Position is
				// within the place radius, or at least 100 meters. For example, radius 50 gives a
				// 100 m threshold.
				if(App.Surveys != null && App.Surveys.current_geofences_entered != null && App.Surveys.current_geofences_entered.ContainsKey(place?._id))
				{


					if(App.Surveys.current_geofences_entered[place._id] > DateTime.UtcNow.AddHours(-4.0))
					{
						clone.user_in_geofence = true;
						clone.validation_events.Add(new GeofenceValidationEvent
						{
							event_time = App.Surveys.current_geofences_entered[place._id],
							event_reason = GeoValidationEventReason.geofence_entered,
							is_enter_event = true
						});
					}
					else if(App.Position != null && PlaceModel.FlatEarth(App.Position, place) < Math.Max(Convert.ToDouble(place.radius), 100.0))
					{
						clone.user_in_geofence = true;
						clone.validation_events.Add(new GeofenceValidationEvent
						{
							event_time = DateTime.UtcNow,
							event_reason = GeoValidationEventReason.geofence_entered,
							is_enter_event = true
						});
					}


				}
				else if(App.Position != null && PlaceModel.FlatEarth(App.Position, place) < Math.Max(Convert.ToDouble(place.radius), 100.0))
				{
					clone.user_in_geofence = true;
					clone.validation_events.Add(new GeofenceValidationEvent
					{
						event_time = DateTime.UtcNow,
						event_reason = GeoValidationEventReason.geofence_entered,
						is_enter_event = true
					});
				}
				// The response_started event is added whatever the geofence result, with
				// is_enter_event set. visit_validation_timer uses it as a possible start point.
				clone.validation_events.Add(new GeofenceValidationEvent
				{
					event_time = DateTime.UtcNow,
					event_reason = GeoValidationEventReason.response_started,
					is_enter_event = true
				});
			}
			return clone;
		}
		/// <summary>
		/// Collects file paths from answered questions that have images. Photos add one entry per
		/// image, barcodes add one per scanned image, and other types add their single answer file,
		/// typed video, audio or data. Inventory sections add the same kinds of files from every
		/// item answer to their image questions. Duplicate paths are kept.
		/// </summary>
		public List<FileSummary> GatherMedia()
		{
			List<FileSummary> media = new List<FileSummary>();
			foreach(QuestionModel question in from x in sections.AsNotNull()
											  where x.type != "inventory" && x.questions.HasItems()
											  select x.questions.Where((QuestionModel y) => y.isAnswered && y.hasImages)
				into x
											  from y in x
											  select y)
			{
				if(question.response_type == "photo")
				{
					string[] array = question.images_list.AsNotNull().ToArray();
					foreach(string get in array)
					{
						string path = TransitionUtilities.GetCleanValue(get);
						media.Add(new FileSummary
						{
							local_path = path,
							file_type = "image"
						});
					}
					continue;
				}
				if(question.response_type == "barcode")
				{
					foreach(BarcodeAnswer answer in question.barcode_list.AsNotNull())
					{
						if(!string.IsNullOrEmpty(answer?.image_name))
						{
							string path = TransitionUtilities.GetCleanValue(answer.image_name);
							media.Add(new FileSummary
							{
								local_path = path,
								file_type = "image"
							});
						}
					}
					continue;
				}
				string answer2 = TransitionUtilities.GetCleanValue(question.answer);
				string fileType = "data";
				if(question.response_type.Equals("video"))
				{
					fileType = "video";
				}
				else if(question.response_type.Equals("audio"))
				{
					fileType = "audio";
				}
				media.Add(new FileSummary
				{
					local_path = answer2,
					file_type = fileType
				});
			}
			if(inventory_template != null)
			{
				foreach(QuestionModel item in (from x in sections.AsNotNull()
											   where x.type == "inventory" && x.questions.HasItems()
											   select x).SelectMany((SectionModel x) => x.questions.Where((QuestionModel q) => q.hasImages)))
				{
					IEnumerable<AnswerModel> all_answers = inventory_template.items?.SelectMany((InventoryItemModel i) => i.answers.AsNotNull())
														   .Where((AnswerModel x) => x.question_id == item._id && ((x.value != null && !string.IsNullOrEmpty(x.value.ToString())) || (x.barcode_list.HasItems() && x.barcode_list.Any((BarcodeAnswer b) => !string.IsNullOrEmpty(b?.image_name)))));
					foreach(AnswerModel answer3 in from a in all_answers.AsNotNull()
												   select a)
					{
						if(item.response_type == "photo")
						{
							// Photo answers need both a value and a string-array form. Without
							// them the answer adds no files.
							if(answer3.value == null || answer3.valueToStringArray == null)
							{
								continue;
							}
							{
								foreach(string get2 in answer3.valueToStringArray)
								{
									string path2 = TransitionUtilities.GetCleanValue(get2);
									media.Add(new FileSummary
									{
										local_path = path2,
										file_type = "image"
									});
								}
								continue;
							}
						}
						else
						{
							if(item.response_type == "barcode")
							{
								{
									foreach(BarcodeAnswer answer4 in answer3.barcode_list.AsNotNull())
									{
										if(!string.IsNullOrEmpty(answer4?.image_name))
										{
											string path2 = TransitionUtilities.GetCleanValue(answer4.image_name);
											media.Add(new FileSummary
											{
												local_path = path2,
												file_type = "image"
											});
										}
									}
									continue;
								}
							}
							string path3 = TransitionUtilities.GetCleanValue((string)answer3.value);
							string fileType2 = "data";
							if(item.response_type.Equals("video"))
							{
								fileType2 = "video";
							}
							else if(item.response_type.Equals("audio"))
							{
								fileType2 = "audio";
							}
							media.Add(new FileSummary
							{
								local_path = path3,
								file_type = fileType2
							});
						}
					}
				}
			}
			return media;
		}
		public async Task RestoreAnswers(List<AnswerModel> answers, bool restoreMedia = false)
		{
			// Questions are keyed by _id. Inventory items without an id are skipped, and only the
			// first item is kept for each id.
			Dictionary<string, QuestionModel> questions = (from x in sections.AsNotNull().Where((SectionModel x) => x.questions.HasItems()).SelectMany((SectionModel x) => x.questions)
														   select x).ToDictionary((QuestionModel x) => x._id);
			Dictionary<string, InventoryItemModel> items = inventory_template?.items.AsNotNull().Where((InventoryItemModel x) => !string.IsNullOrEmpty(x._id)).DistinctBy((InventoryItemModel x) => x._id).ToDictionary((InventoryItemModel x) => x._id);
			foreach(AnswerModel answer in answers)
			{
				if(answer != null)
				{
					// Inventory answers are appended to the matching item's answers. A photo array
					// or a video is first moved into value, so GatherMedia later finds it there.
					// An answer for an unknown product is dropped.
					if(answer.is_inventory && !string.IsNullOrEmpty(answer.product_id))
					{
						if(items != null && items.ContainsKey(answer.product_id))
						{
							InventoryItemModel item = items[answer.product_id];
							if(item != null)
							{
								// The array is copied into a list, appended to and written back as
								// a new array, so earlier answers stay in place.
								List<AnswerModel> item_answers = new List<AnswerModel>(item.answers ?? new AnswerModel[0]);
								if(answer.photoToStringArray.HasItems())
								{
									answer.value = answer.photoToStringArray;
								}
								else if(!string.IsNullOrEmpty(answer.video))
								{
									answer.value = answer.video;
								}
								item_answers.Add(answer);
								item.answers = item_answers.ToArray();


							}
						}
						continue;
					}
					if(answer.question_id.IsValid() && questions.ContainsKey(answer.question_id))
					{
						QuestionModel question = questions[answer.question_id];
						// Question answers are applied through Choose, and the answer's own
						// last_answered_at is copied onto the question.
						question.Choose(answer);
						question.last_answered_at = answer.last_answered_at;
					}
				}
			}


			if(restoreMedia)
			{
				List<FileSummary> current_media = GatherMedia();


				List<FileSummary> missing_file_summaries = new List<FileSummary>();
				foreach(FileSummary summary in current_media)
				{
					if(summary != null)
					{
						if(!(await summary.FileExists()))
						{
							missing_file_summaries.Add(summary);
						}
					}
				}


				// Local files that are missing are fetched from S3 one at a time. After the first
				// failed fetch, is_missing_media stays true and the remaining files are not
				// fetched.
				is_missing_media = false;
				if(missing_file_summaries.HasItems())
				{
					foreach(FileSummary request in missing_file_summaries)
					{
						if(!is_missing_media)
						{
							is_missing_media = !(await HtmlCacheUtilities.FetchS3File(request.local_path));
						}
					}
				}
			}

		}
		public PlaceModel GetAssignmentPlace(string assignment_id)
		{
			// Returns the first place that has an assignment with this id, or null for an invalid
			// id or no match.
			if(Utilities.IsValid(assignment_id))
				return places.AsNotNull().FirstOrDefault(x => x != null && x.assignments_non_null.FirstOrDefault(y => y != null && y._id == assignment_id) != null);


			return null;
		}


		public int PlaceRewardCents(PlaceModel place, bool aggregateSlotReward = true)
		{

			// Priority: the place reward; then, for an assignment amount, the amount in cents when
			// there is at most one slot, or the survey reward or range minimum when there are
			// several slots; then the survey flat reward when there is no range minimum; then the
			// range minimum. With slots and aggregation on, the result is multiplied by the slot
			// count: a 500-cent place with 3 slots gives 1500.
			int result = 0;

			if(place.reward_cents > 0)
			{

				result = place.reward_cents;

			}
			else if(place.assignment_non_null.amount > 0)
			{

				if(place.assignment_slots == null || place.assignment_slots.Count <= 1)
				{

					result = (int)(place.assignment_non_null.amount * 100);

				}
				else
				{

					if(reward_cents > 0 && reward_range_min == 0)
					{
						result = reward_cents;
					}
					else
					{
						result = reward_range_min;
					}

				}

			}
			else if(reward_cents > 0 && reward_range_min == 0)
			{

				result = reward_cents;

			}
			else
			{
				// fallback to use minimum amount if assignment doesnt have a reward amount
				result = reward_range_min;
			}

			if(place.assignment_slots.HasItems() && aggregateSlotReward)
			{
				if(result != 0)
					result *= place.assignment_slots.Count;
			}

			return result;

		}
		public int PlaceCount(PlaceModel place, bool aggregateSlotReward = true)
		{

			// Counts one entry per slot when aggregating, which matches the multiplication in
			// PlaceRewardCents.
			if(place.assignment_slots.HasItems() && aggregateSlotReward)
				return place.assignment_slots.Count;

			return 1;

		}
		/// <summary>
		/// Adds a timer start or stop event and saves. An event with the same state as the latest
		/// one is ignored. A stop adds the time since the latest event to time_spent. Example:
		/// start 10:00, stop 10:25 adds 25 min; a second stop is ignored.
		/// </summary>
		public async Task AddTimerEvent(TimerValidationEventReason reason, bool started, string reasonText = "")
		{
			DateTime time = DateTime.UtcNow;
			if(timer_events != null)
			{
				TimerValidationEvent last_event = timer_events.OrderByDescending(x => x.event_time).ToList().FirstOrDefault();
				if(last_event != null && last_event.timer_started == started)
				{
					return;
				}

				if(!started && last_event != null)
				{
					// Time is added only when the clock has moved forward past the last event, so
					// no negative span is added.
					if(time > last_event.event_time)
					{
						time_spent += time - last_event.event_time;
					}
				}

			}
			else
			{
				timer_events = new List<TimerValidationEvent>();
			}
			timer_events.Add(new TimerValidationEvent
			{
				event_reason = reason,
				timer_started = started,
				event_time = time,
				reason_text = reasonText
			});
			// The change is persisted through App.Responses.Save with the "timer_event" tag, after
			// the new event is already in the list.
			await App.Responses.Save(true, true, null, "timer_event");
		}
		/// <summary>
		/// Converts the response into a progress snapshot for its assignment. The snapshot holds
		/// one entry with the current answer and inventory counts and a UTC timestamp.
		/// </summary>
		public static implicit operator AssignmentProgressModel(SurveyModel model)
		{
			return new AssignmentProgressModel
			{
				assignment_id = model.place?.assignment_non_null._id,
				progress = new List<AssignmentProgress>
			{
				new AssignmentProgress
				{
					last_answered_at = model.last_answered_at,
					timestamp = DateTime.UtcNow,
					questions_answered = model.questions_answered,
					inventory_available = model.inventory_available,
					inventory_answered = model.inventory_answered
				}
			}
			};
		}
        #endregion
    }
}
