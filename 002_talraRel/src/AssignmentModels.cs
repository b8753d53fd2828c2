/*
 * Holds the JSON data models for assignment requests and claims, offer batches, shifts, time slots
 * and bonuses. Properties marked JsonIgnore are computed or set on the client and turn the server
 * fields into display text, colors and flags. AssignmentStatusModel reads a request result, mainly
 * place_in_line, its flags and declined_message, and shows the matching title, subtitle, color or
 * toast through Notify. RecommendationsModel builds its place list from the shared App.Surveys
 * data and falls back to client-side suggestions when the server list yields nothing.
 * AssignmentOfferBatchModel writes its bonuses into the shared App.Surveys.assignment_bonuses
 * dictionary, keyed by batch id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Survey.Helper;
using Newtonsoft.Json;
using Plugin.Toasts;
using Xamarin.Forms;
using System.Collections;

namespace talraRel
{
    /// <summary>
    /// Result of a single request or claim. The string constants are status labels, and
    /// AssignmentSlotModel compares its status field against three of them.
    /// </summary>
    public class AssignmentStatusModel : Model
    {
        public const string ASSIGNED_TO_ME = "Mine";
        public const string ASSIGNED_TO_NONE = "Available";
        public const string ASSIGNED_TO_OTHER = "Reserved - Join the wait list?";
        public const string ASSIGNMENT_PENDING = "Requested";
        public const string ASSIGNMENT_WAITING = "Requested (Wait Listed)";
        public const string UNAVAILABLE = "Unavailable";
        public const string COMPLETED = "Completed";
        public const string AVAILABLE_FOR_CLAIM = "Claim";
        public bool is_claim_required { get; set; }
        public bool is_request_required { get; set; }
        /// <summary>
        /// Drives the computed flags below. Zero or less means failure, 1 means first in line and 2
        /// or more means wait-listed. For example, 3 gives is_success true, is_first false and
        /// is_waitlisted true.
        /// </summary>
        public int place_in_line { get; set; }
        /// <summary>
        /// When non-empty, this replaces the default text in several branches of response_subtitle
        /// and Notify.
        /// </summary>
        public string declined_message { get; set; }
        public string survey_id { get; set; }
        public string place_id { get; set; }
        public string assignment_id { get; set; }
        public string assignment_slot_id { get; set; }
        public RecommendationsModel recommendations { get; set; }
        public AssignmentModel assignment { get; set; }
        public bool claim_prevented_probation { get; set; }
        public bool claim_prevented_low_reliability { get; set; }
        public bool request_special { get; set; }


        [JsonIgnore]
        public bool is_waitlisted => place_in_line > 1;

        [JsonIgnore]
        public bool is_success => place_in_line > 0;

        [JsonIgnore]
        public bool is_first => place_in_line == 1;

        /// <summary>
        /// The checks run in this order: failure, then probation, then whether a request is
        /// required, then claim. For example, place_in_line 2 with is_request_required false and no
        /// probation gives "Claim Requested".
        /// </summary>
        [JsonIgnore]
        public string response_title => is_success
            ? claim_prevented_probation
                ? "Assignment Requested"
                : is_request_required
                    ? is_first
                        ? "Assignment Requested"
                        : "Added to Wait List"
                    : is_first ? "Store Claimed" : "Claim Requested"
            : "Request Unsuccessful";

        /// <summary>
        /// Follows the same branches as response_title. declined_message is only used in the failed
        /// branch and in the branch for a claim that is not first.
        /// </summary>
        [JsonIgnore]
        public string response_subtitle => is_success
            ? claim_prevented_probation
                ? "Since your account is on probation, you were unable to claim this assignment. You have successfully requested an assignment for this store. If assigned, you will be notified via email or the application."
                : is_request_required
                    ? is_first
                        ? "You have requested an assignment for this store. If assigned, you will be notified via email or the application."
                        : "You’ve been added to the wait list for this store. The store has been assigned to a different rep. We’ll contact you if the store becomes available. Go to the Assigned and Requested tabs to see your assigned and requested stores."
                    : is_first
                        ? "You have claimed this store. Please complete your assignment before the deadline (failure to do so may affect your chances of being assigned other stores)."
                        : string.IsNullOrEmpty(declined_message) ? "Someone else has already claimed this store, but you have been added to the waitlist." : declined_message
            : string.IsNullOrEmpty(declined_message) ? "The request was not successful, please try again." : declined_message;

        /// <summary>
        /// First in line gives Green, wait-listed gives DarkGreen and failure gives Red.
        /// </summary>
        [JsonIgnore]
        public Color response_color => is_success ? is_first ? UI.Green : UI.DarkGreen : UI.Red;

        /// <summary>
        /// Shows exactly one 20-second toast. The branch order differs from response_title:
        /// probation, low reliability and request_special are checked before is_success, so they
        /// show an Info toast even when place_in_line is 0. A null page ends the call with no
        /// toast; otherwise page is not used.
        /// </summary>
        public async Task Notify(ContentPage page)
        {
            if (page == null)
                return;


            // Resolved through the Xamarin.Forms DependencyService, so the platform project must
            // register an IToastNotificator.
            IToastNotificator notificator = DependencyService.Get<IToastNotificator>();
            if (claim_prevented_probation)
            {
                await notificator.Notify(
                    ToastNotificationType.Info,
                    "Assignment Requested",
                    string.IsNullOrEmpty(declined_message)
                    ? "Since your account is on probation, you were unable to claim this assignment. You have successfully requested an assignment for this store. If assigned, you will be notified via email or the application."
                    : declined_message,
                    TimeSpan.FromSeconds(20),
                    null,
                    true);
            }
            else if (claim_prevented_low_reliability)
            {
                // The low-reliability flag gets its own default text, but it is only reached when
                // the probation flag is false.
                await notificator.Notify(
                    ToastNotificationType.Info,
                    "Assignment Requested",
                    string.IsNullOrEmpty(declined_message) ? "Claiming is only allowed for reps with lifetime reliability ratings of 2.5 stars or above. Your request has been submitted. Contact us for more info." : declined_message,
                    TimeSpan.FromSeconds(20),
                    null,
                    true);
            }
            else if(request_special)
            {
                // The body here is declined_message exactly as it is, with no default text. The
                // title depends only on is_request_required, not on place_in_line.
                await notificator.Notify(
                    ToastNotificationType.Info,
                    is_request_required ? "Assignment Requested" : "Store Claimed",
                    declined_message,
                    TimeSpan.FromSeconds(20),
                    null,
                    true);
            }
            else if (!is_success)
            {
                await notificator.Notify(
                    ToastNotificationType.Error,
                    "Request Unsuccessful",
                    string.IsNullOrEmpty(declined_message) ? "The request was not successful, please try again." : declined_message,
                    TimeSpan.FromSeconds(20),
                    null,
                    true);
            }
            else if (is_request_required)
            {

                // Failures are handled above, so anything other than 1 here takes the wait-list branch.
                if (place_in_line == 1)
                {
                    await notificator.Notify(
                        ToastNotificationType.Info,
                        "Assignment Requested",
                        "You have requested an assignment for this store. If assigned, you will be notified via email or the application.",
                        TimeSpan.FromSeconds(20),
                        null,
                        true);
                }
                else
                {
                    await notificator.Notify(
                        ToastNotificationType.Info,
                        "Added to Wait List",
                        "You’ve been added to the wait list for this store. The store has been assigned to a different rep. We’ll contact you if the store becomes available. Go to the Assigned and Requested tabs to see your assigned and requested stores.",
                        TimeSpan.FromSeconds(20),
                        null,
                        true);
                }
            }
            else
            {
                // This is the claim path, and is_success guarantees place_in_line is at least 1
                // here.
                if (place_in_line == 1)
                {
                    await notificator.Notify(
                        ToastNotificationType.Success,
                        "Store Claimed",
                        "You have claimed this store. Please complete your assignment before the deadline (failure to do so may affect your chances of being assigned other stores).",
                        TimeSpan.FromSeconds(20),
                        null,
                        true);
                }
                else
                {
                    // Uses the Warning type so a claim that landed on the wait list looks
                    // different from the Success toast of a direct claim.
                    await notificator.Notify(
                        ToastNotificationType.Warning,
                        "Claim Requested",
                        string.IsNullOrEmpty(declined_message) ? "Someone else has already claimed this store, but you have been added to the waitlist." : declined_message,
                        TimeSpan.FromSeconds(20),
                        null,
                        true);
                }
            }
        }
    }

    /// <summary>
    /// Carries the server's answer to an extension request. status is meant to be compared against
    /// the three constants.
    /// </summary>
    public class AssignmentExtensionModel
    {
        public const string EXTENSION_APPROVED = "Approved";
        public const string EXTENSION_DECLINED = "Declined";
        public const string EXTENSION_REQUESTED = "Requested";
        public string status { get; set; }
        public string declined_message { get; set; }
    }

    /// <summary>
    /// Recommendations sent back with a status result. Most of the work happens in survey_places,
    /// which builds a fresh list on every read.
    /// </summary>
    public class RecommendationsModel
    {


        public List<RecommendedLocationModel> locations { get; set; }

        public string title { get; set; }
        public string subtitle { get; set; }
        /// <summary>
        /// Zero turns off all recommendations in survey_places. Otherwise it is the number of
        /// client suggestions asked for.
        /// </summary>
        public int requests_remaining_count { get; set; }
        public bool allow_client_recommendations { get; set; }
        public List<string> recommendations_survey_ids { get; set; }

        /// <summary>
        /// Set on the client to the place the user started from. It is the center for suggestions
        /// and is kept out of them.
        /// </summary>
        [JsonIgnore]
        public SurveyPlace initial_survey_place { get; set; }

        /// <summary>
        /// Null when initial_survey_place or its place is null. In that case survey_places uses
        /// App.Position instead.
        /// </summary>
        [JsonIgnore]
        public Position recommendation_position => initial_survey_place?.place?.ToXLabsPosition();

        /// <summary>
        /// Reads survey_places, so every check rebuilds the whole list and may call App.Surveys
        /// again.
        /// </summary>
        [JsonIgnore]
        public bool has_recommendations => survey_places.HasItems();

        [JsonIgnore]
        public List<SurveyPlace> survey_places
        {
            get
            {
                List<SurveyPlace> list = new List<SurveyPlace>();

                // Returns an empty list when no requests remain or the shared survey list is
                // missing or empty.
                if (requests_remaining_count == 0 || App.Surveys?.surveys == null || !App.Surveys.surveys.HasItems())
                    return list;

                // Looks up each server location in App.Surveys by survey and place id. The
                // location's message goes into custom_title, and places whose should_recommend is
                // false are dropped.
                List<SurveyPlace> recommendations = locations
                    .AsNotNull()
                    .Where(x => x != null)
                    .Select(x =>
                    {
                        SurveyPlace place = App.Surveys.GetSurveyPlace(x.survey_id, x.place_id);
                        place.custom_title = x.message;
                        return place.should_recommend ? place : null;
                    })
                    .Where(x => x != null)
                    .ToList();

                list.AddRange(recommendations);

                // Client suggestions are only used when the server list gave nothing and client
                // recommendations are allowed. At most requests_remaining_count places are asked
                // for, limited to recommendations_survey_ids.
                if (allow_client_recommendations && !list.HasItems())
                {
                    List<SurveyPlace> suggestions = App.Surveys.GetSuggestedPlaces(
                        recommendation_position ?? App.Position,
                        requests_remaining_count,
                        recommendations_survey_ids);

                    // Removes the starting place using SurveyPlace's own equality, so the user is
                    // not offered the store they just acted on.
                    if (initial_survey_place != null)
                    {
                        SurveyPlace.EqualityComparer comparer = new SurveyPlace.EqualityComparer();
                        suggestions.RemoveAll(x => comparer.Equals(x, initial_survey_place));
                    }

                    list.AddRange(suggestions);
                }

                return list;
            }
        }
    }

    /// <summary>
    /// One recommended survey and place pair, with an optional message and status.
    /// </summary>
    public class RecommendedLocationModel
    {
        public string place_id { get; set; }
        public string survey_id { get; set; }
        public string message { get; set; }
        public AssignmentStatusModel assignment_status { get; set; }

        /// <summary>
        /// Copies only the two ids; message and assignment_status stay null. The inner survey and
        /// place may be null, but surveyPlace itself is dereferenced.
        /// </summary>
        public static implicit operator RecommendedLocationModel(SurveyPlace surveyPlace)
        {
            return new RecommendedLocationModel
            {
                survey_id = surveyPlace.survey?._id,
                place_id = surveyPlace.place?._id,
            };
        }
    }

    /// <summary>
    /// Flat status update for one user, survey and place. It has no computed members.
    /// </summary>
    public class AssignmentUpdateModel
    {
        public string _id { get; set; }
        public string user_id { get; set; }
        public string survey_id { get; set; }
        public string place_id { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// A shift that groups assignments by id, plus client-side display state.
    /// </summary>
    public class ShiftModel : Model
    {
        public string _id { get; set; }
        public string title { get; set; }
        public DateTime assigned_time { get; set; }
        public DateTime assigned_expiration { get; set; }
        public DateTime declined_time { get; set; }
        public int reward_cents { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        public List<string> assignment_ids { get; set; }
        public string confirmation_message { get; set; }
        public string payout_status { get; set; }

        /// <summary>
        /// Client-only expand state. It drives expandCollapsePath and hides the message while
        /// collapsed.
        /// </summary>
        [JsonIgnore]
        public bool collapsed { get; set; }

        /// <summary>
        /// Set on the client. Zero leaves the title unchanged; for example "Morning" with 3 shows
        /// "Morning (3)".
        /// </summary>
        [JsonIgnore]
        public int assignment_count { get; set; }

        [JsonIgnore]
        public string title_with_assignment_count => assignment_count == 0 ? title : $"{title} ({assignment_count})";

        [JsonIgnore]
		public string merged_payout_status
		{
            get
            {
                // Prefers payout_status and falls back to status, lowercased before mapping. For
                // example, "Visit_Finished" gives "review" and "approved" gives "available".
                // Unknown values pass through in lower case.
                switch(Utilities.OnNull(payout_status, status).ToLower())
                {
                    case "assigned":
                    case "waiting_for_confirmation":
                        return "not started";
                    case "started":
                    case "pending":
                    case "visit_finished":
                        return "review";
					case "approved":
						return "available";
                    default: 
                        return Utilities.OnNull(payout_status, status).ToLower(); 
                }
            }
		}

        /// <summary>
        /// Counts as expired only when the expiration is later than the assigned time and the
        /// remaining time, which is clamped at zero, has reached zero. When both dates are unset,
        /// the shift never counts as expired.
        /// </summary>
        [JsonIgnore]
        public bool is_assignment_expired => assigned_expiration > assigned_time && assigned_time_remaining <= TimeSpan.FromSeconds(0);

        [JsonIgnore]
        public string assigned_time_remaining_string
        {
            get
            {
                // Examples: 2 days 13 hours gives "Remaining: 3 Days", 1 day 5 hours gives
                // "Remaining: ~1 Day", and 5 hours 3 minutes gives "Remaining: 05:03:00".
                TimeSpan remaining = assigned_time_remaining;

                if(remaining <= TimeSpan.FromSeconds(0))
                    return $"Expired";

                // With 12 or more leftover hours the day count is rounded up and the tilde is
                // dropped. Otherwise the days are shown as an approximation.
                if(remaining.Days > 0)
                {
                    if(remaining.Hours >= 12)
                        return $"Remaining: {remaining.Days + 1} Days";

                    return remaining.Days == 1 ? "Remaining: ~1 Day" : $"Remaining: ~{remaining.Days} Days";
                }

                return "Remaining: " + remaining.ToString(@"hh\:mm\:ss");
            }
        }

        [JsonIgnore]
        public TimeSpan assigned_time_remaining => TimeSpan
            .FromTicks(Math.Max(0, (assigned_expiration - DateTime.UtcNow).Ticks));

        /// <summary>
        /// Converts cents to currency in the current culture. For example, 1250 gives "Shift
        /// Payment: $12.50" under a US culture. Zero gives null, which hides the label.
        /// </summary>
        [JsonIgnore]
        public string reward_string => reward_cents != 0
            ? string.Format("Shift Payment: {0:C}", reward_cents / 100.0)
            : null;

        [JsonIgnore]
        public string expandCollapsePath => collapsed ? "collapse.png" : "expand.png";


        [JsonIgnore]
        public bool shouldShowMessage => !string.IsNullOrEmpty(message) && !collapsed;

        [JsonIgnore]
        public SurveyPlaceSort sort { get; set; }

        /// <summary>
        /// Formats the enum member name ("G"), turns underscores into spaces and uppercases it.
        /// Flag combinations come out comma-separated.
        /// </summary>
        [JsonIgnore]
        public string sort_string => sort.ToString("G").Replace("_", " ").ToUpper();

        /// <summary>
        /// Shifts are equal when both are non-null and have the same _id, which includes two null
        /// ids. A null id hashes as the empty string, which keeps hashing consistent with Equals.
        /// </summary>
        public class Comparer : EqualityComparer<ShiftModel>
        {
            public override bool Equals(ShiftModel x, ShiftModel y)
            {
                return x != null && y != null && x._id == y._id;
            }

            public override int GetHashCode(ShiftModel obj)
            {
                return Utilities.OnNull(obj._id, "").GetHashCode();
            }
        }
    }

    /// <summary>
    /// Short summary of one request or assignment. The two comparers below decide whether time
    /// counts toward equality.
    /// </summary>
    public class AssignmentSummaryModel
    {
        public bool is_requested { get; set; }
        public string place_id { get; set; }
        public string survey_id { get; set; }
        public DateTime time { get; set; }
        public string title { get; set; }

        /// <summary>
        /// Also compares time. The hash leaves time out, which is still consistent, because items
        /// that are equal always share survey and place.
        /// </summary>
        public class StrictComparer : EqualityComparer<AssignmentSummaryModel>
        {
            public override bool Equals(AssignmentSummaryModel x, AssignmentSummaryModel y)
            {
				return x != null
					&& y != null
					&& x.place_id == y.place_id
					&& x.survey_id == y.survey_id
                    && x.time == y.time;
            }

            public override int GetHashCode(AssignmentSummaryModel obj)
            {
                string unique = Utilities.OnNull(obj.survey_id, "") + Utilities.OnNull(obj.place_id, "");
                return unique.GetHashCode();
            }
        }

        /// <summary>
        /// Ignores time, title and is_requested, so entries for the same survey and place at
        /// different times count as duplicates.
        /// </summary>
        public class SimpleComparer : EqualityComparer<AssignmentSummaryModel>
        {
            public override bool Equals(AssignmentSummaryModel x, AssignmentSummaryModel y)
            {
				return x != null
					   && y != null
					   && x.place_id == y.place_id
					   && x.survey_id == y.survey_id;
            }

            public override int GetHashCode(AssignmentSummaryModel obj)
            {
                string unique = Utilities.OnNull(obj.survey_id, "") + Utilities.OnNull(obj.place_id, "");
                return unique.GetHashCode();
            }
        }
    }

    /// <summary>
    /// A batch of assignment offers, with its timing, estimate, bonuses and cluster data.
    /// </summary>
    public class AssignmentOfferBatchModel : Model
    {
        public string _id { get; set; }
        public string user_id { get; set; }
        public string message { get; set; }
        public MessageType message_type { get; set; }
        public bool is_bulk_offer { get; set; }
        public double amount { get; set; }
        public DateTime end_time { get; set; }
        public DateTime? start_time { get; set; }
        public DateTime? complete_by { get; set; }

        public List<AssignmentModel> offers { get; set; }

        public OfferEstimate estimate { get; set; }

        /// <summary>
        /// Client-only route data, never serialized.
        /// </summary>
        [JsonIgnore]
        public GoogleModels.Waypoints waypoints { get; set; }
        public bool is_request_cluster { get; set; }
        public bool is_claim_cluster { get; set; }
        public bool is_recurring_visit { get; set; }
        public double cluster_centroid_lat { get; set; }
        public double cluster_centroid_lon { get; set; }
        public CompletionWindow user_suggested_completion_window { get; set; }

        /// <summary>
        /// Client-only list of extra actions for the batch.
        /// </summary>
        [JsonIgnore]
        public List<OfferBatchAction> other_actions { get; set; }

        /// <summary>
        /// Empty when end_time is unset or already past in UTC. Otherwise it is converted to local
        /// time for display.
        /// </summary>
        [JsonIgnore]
        public string end_time_string => end_time == DateTime.MinValue || end_time < DateTime.UtcNow 
                                                ? "" 
                                                : string.Format("Offer Expires: {0}", end_time.ToLocalTime().ToString("MM/dd/yyyy, h:mm tt"));
        /// <summary>
        /// An unset end_time never counts as expired.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => end_time != default(DateTime) && DateTime.UtcNow.CompareTo(end_time) > 0;

        /// <summary>
        /// Has no unset check, so a default end_time is still formatted.
        /// </summary>
        [JsonIgnore]
        public string ExpirationDateString => end_time.ToLocalTime().ToString("MMM dd, h:mm tt");

        public DateTime? enabled_at { get; set; }

        public List<AssignmentBonusModel> bonuses { get; set; }

        public int accept_limit { get; set; }

        /// <summary>
        /// Returns an empty list when offers is null, skips null offers and converts the rest with
        /// ToPlaceModel.
        /// </summary>
        [JsonIgnore]
        public List<PlaceModel> Places => 
            offers.AsNotNull()
                .Where(x => x != null)
                .Select(x => x.ToPlaceModel())
                .ToList();

        /// <summary>
        /// Only registers when the batch has a valid id, at least one bonus and a loaded
        /// App.Surveys. The dictionary is created lazily. An existing entry for the same id is
        /// kept, so the first batch registered under an id wins and later calls do nothing.
        /// </summary>
        public void AddBonusesToSurveyList()
        {
            if (!Utilities.IsValid(_id) || !bonuses.HasItems() || App.Surveys == null)
                return;

            if (App.Surveys.assignment_bonuses == null)
                App.Surveys.assignment_bonuses = new Dictionary<string, List<AssignmentBonusModel>>();

            if (!App.Surveys.assignment_bonuses.ContainsKey(_id))
                App.Surveys.assignment_bonuses.Add(_id, bonuses);
        }

        public enum MessageType
        {
            success,
            warning,
            error,
            info,
        }
    }

    /// <summary>
    /// Time and distance estimates for an offer. Each string property is null when its value is
    /// zero, which hides it.
    /// </summary>
    public class OfferEstimate
    {
        public TimeSpan estimated_visit_time { get; set; }

        /// <summary>
        /// Hours are the floor of TotalHours and minutes are the minute part. For example, 1 h 45 m
        /// gives "1 h 45 min", and 26 h 5 m gives "26 h 5 min" because whole days become hours.
        /// </summary>
        [JsonIgnore]
        public string estimated_visit_time_string => estimated_visit_time == default(TimeSpan) ?
            null : $"Est. Visit Time: {Math.Floor(estimated_visit_time.TotalHours)} h {estimated_visit_time:%m} min";

        public TimeSpan estimated_driving_time { get; set; }

        [JsonIgnore]
        public string estimated_driving_time_string => estimated_driving_time == default(TimeSpan) ? 
            null : $"Est. Driving Time: {Math.Floor(estimated_driving_time.TotalHours)} h {estimated_driving_time:%m} min (between stores)";

        public TimeSpan estimated_total_time { get; set; }

        [JsonIgnore]
        public string estimated_total_time_string => estimated_total_time == default(TimeSpan) ? 
            null : $"Est. Total Time: {Math.Floor(estimated_total_time.TotalHours)} h {estimated_total_time:%m} min";

        public double estimated_miles { get; set; }

        /// <summary>
        /// Zero gives null. Values below 0.1, negatives included, show "&lt; 0.1 mi". For example,
        /// 12.34 gives "12.3 mi" with one decimal in the current culture's number format.
        /// </summary>
        [JsonIgnore]
        public string estimated_miles_string => estimated_miles == 0 ? null :
            $"Est. Miles : {(estimated_miles < 0.1 ? "< 0.1 mi" : $"{estimated_miles.ToString("N1")} mi")} (between stores)";
        
        /// <summary>
        /// True when at least one of the three time strings is set. Miles are not checked.
        /// </summary>
        [JsonIgnore]
        public bool any_valid => !string.IsNullOrEmpty(estimated_total_time_string) ||
                                 !string.IsNullOrEmpty(estimated_visit_time_string) ||
                                 !string.IsNullOrEmpty(estimated_driving_time_string);
    }

    /// <summary>
    /// Server reply to an offer action: one status per assignment, an optional error and a new
    /// batch id when one was created.
    /// </summary>
    public class AssignmentOfferResponseModel
    {
        public List<AssignmentStatusModel> results { get; set; }
        public string error_message { get; set; }
        public string generated_offer_batch_id { get; set; }
    }

    /// <summary>
    /// One schedulable time slot for a survey at a place, with display strings built from its
    /// dates.
    /// </summary>
    public class AssignmentSlotModel : Model
    {
        public string _id { get; set; }
        public string survey_id { get; set; }
        public string place_id { get; set; }
        public DateTime date { get; set; }
        public DateTime end_timeframe { get; set; }
        public string shift_title { get; set; }
        public string status { get; set; }
        public string assignment_id { get; set; }
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
        public bool is_waitlisted { get; set; }
        public double default_payout { get; set; }

        /// <summary>
        /// Client-only flag, never serialized.
        /// </summary>
        [JsonIgnore]
        public bool request_excluded_by_survey_limit { get; set; }

        [JsonIgnore]
        public string start_date_string
        {
            get
            {
                if(start_time == default(DateTime))
                    return string.Empty;

                // For example, a 2-hour time frame gives "Monday, Mar 04 2024 (Time Frame - 2
                // Hours)"; the time frame part is added only when it is valid.
                StringBuilder sb = new StringBuilder($"{start_time.ToString("dddd, MMM dd yyyy")}");
                if (Utilities.IsValid(time_frame_duration_string))
                    sb.Append($" (Time Frame - {time_frame_duration_string})");

                return sb.ToString();
            }
        }

        [JsonIgnore]
        public string start_time_string
        {
            get
            {
                if(start_time == default(DateTime))
                    return string.Empty;

                DateTime dateTime = start_time;
                // Rounds a :59 start time up for display, so 8:59 shows as "9:00 AM". Seconds are
                // not checked.
                if(dateTime.Minute == 59)
                    dateTime = dateTime.AddMinutes(1);

                return $"Starting time: {dateTime.ToString("h:mm tt")}";
            }
        }

        [JsonIgnore]
        public string time_frame_duration_string
        {
            get
            {
                if(end_timeframe == default(DateTime))
                    return string.Empty;

                // Uses the Hours component but prints the total. For example, 90 minutes gives
                // "1.5 Hours", 30 minutes gives "30 Minutes", and exactly 24 hours has Hours 0, so
                // it gives "1440 Minutes".
                TimeSpan span = end_timeframe - start_time;
                if(span.Hours >= 1)
                    return $"{span.TotalHours} Hours";
                else
                    return $"{span.TotalMinutes} Minutes";
            }
        }

        [JsonIgnore]
        public string reward_string => default_payout <= 0 ? 
            string.Empty : $"Payment: " + default_payout.ToString("C");

        [JsonIgnore]
        public string duration_string
        {
            get
            {
                // Uses only the Hours and Minutes components, so whole days are dropped. For
                // example, 1 h 30 m gives "Duration: 1 Hour 30 Minutes", 2 h gives "Duration: 2
                // Hours", and a span of whole days gives an empty string.
                string displayText = string.Empty;
                if(start_time == default(DateTime) || end_time == default(DateTime)) return displayText;

                TimeSpan diff = end_time - start_time;
                if(diff.Hours == 0 && diff.Minutes == 0) return displayText;

                displayText = "Duration:";

                displayText += diff.Hours >= 1 ?
                               $" {diff.Hours} Hour{(diff.Hours == 1 ? "" : "s")}" : string.Empty;

                displayText += diff.Minutes >= 1 ?
                               $" {diff.Minutes} Minute{(diff.Minutes == 1 ? "" : "s")}" :
                               string.Empty;

                return displayText;
            }
        }

        /// <summary>
        /// "g" is the current culture's short date plus short time. An unset date gives an empty
        /// string.
        /// </summary>
        [JsonIgnore]
        public string start_string => start_time != default(DateTime) ? start_time.ToString("g") : string.Empty;

        [JsonIgnore]
        public string end_string => end_time != default(DateTime) ? end_time.ToString("g") : string.Empty;

        [JsonIgnore]
        public string duration_string_old
        {
            get
            {
                // When both dates fall on the same day, the result is one line such as "Mon, 04
                // Mar (9:00 AM to 5:00 PM)". Otherwise it is "Starts:" and "Ends:" lines, joined
                // only when both exist.
                if(start_time != default(DateTime) && end_time != default(DateTime))
                {
                    if(start_time.Date == end_time.Date)
                    {
                        return $"{start_time.Date.ToString("ddd, dd MMM")} ({start_time.ToString("h:mm tt")} to {end_time.ToString("h:mm tt")})";
                    }
                }

                string start = start_string;
                string end = end_string;
                StringBuilder sb = new StringBuilder();
                if(Utilities.IsValid(start))
                {
                    sb.Append($"Starts: {start}");
                    if(Utilities.IsValid(end))
                        sb.Append(" \n");
                }

                if(Utilities.IsValid(end))
                    sb.Append($"Ends: {end}");

                return sb.ToString();
            }
        }

        /// <summary>
        /// The slot status is compared with AssignmentStatusModel's labels. has_line compares
        /// against its own literal, which differs from ASSIGNED_TO_OTHER.
        /// </summary>
        [JsonIgnore]
        public bool is_assigned => status == AssignmentStatusModel.ASSIGNED_TO_ME;

        [JsonIgnore]
        public bool is_requestable => status == AssignmentStatusModel.ASSIGNED_TO_NONE || has_line;

        [JsonIgnore]
        public bool has_line => status == "Unavailable (Join Wait List?)";

        [JsonIgnore]
        public bool is_requested => status == AssignmentStatusModel.ASSIGNMENT_PENDING;

        /// <summary>
        /// Pairs the slot id with its date and time text, for example for a choice list.
        /// </summary>
        [JsonIgnore]
        public Tuple<string, string> context_option => new Tuple<string, string>(_id, $"{start_date_string} - {start_time_string}");
    }

    /// <summary>
    /// One bonus on an offer batch. amount_formatted uses the current culture's currency format.
    /// </summary>
    public class AssignmentBonusModel
    {
        public AssignmentBonusType type { get; set; }
        public double amount { get; set; }
        public string amount_formatted => $"{amount:C}";

        public enum AssignmentBonusType
        {
            BONUS,
            MILEAGE,
            BUYBACK,
            OTHER
        }
    }

    /// <summary>
    /// Minimal calendar entry, made only of a title and an external id.
    /// </summary>
    public class Calendar
    {
        public string title { get; set; }
        public string external_id { get; set; }
    }
}
