/*
 * Holds the models that JSON responses are read into: Google Maps directions, distance matrix and
 * place responses, plus the app's favorites, assignment, visit and referral history, along with a
 * decoder for Google's encoded polylines. Directions data nests as Waypoints, then Route, then
 * Leg, then Step. Each level's path, distance and duration getters are built by flattening or
 * summing the level below it, and the top level reads only the first route. Favorite flags live in
 * two places: UpdateLocalFavorites merges them from a list of places into a loaded
 * FavoritePlaceListModel and saves it, while UpdateFavoritePlace writes a flag onto matching
 * places in App.Surveys and saves those. The history and referral classes store cents and UTC
 * dates as received, and on every read they expose strings that turn cents into currency and dates
 * into local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.Helper;
using System.Text;
using PCLStorage;
using Xamarin.Forms.Maps;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Settings;
using Microsoft.AppCenter.Crashes;
using Plugin.Settings.Abstractions;
using Newtonsoft.Json;

namespace talraRel
{
    /// <summary>
    /// Groups the Google Maps response shapes with the polyline decoder; the snake_case property
    /// names match the JSON field names the serializer binds to.
    /// </summary>
    public static class GoogleModels
    {
        /// <summary>
        /// Sent as the key query parameter when PhotoDetail.Url builds a photo request.
        /// </summary>
        public const string API_KEY = "YOUR_GOOGLE_MAPS_API_KEY";

        /// <summary>
        /// Decodes the polyline provided by the Google Maps API
        /// </summary>
        /// <param name="encodedPoints">Encoded points.</param>
        public static IEnumerable<Position> DecodePolyline(string encodedPoints)
        {
            // Empty input is rejected just like null, with ArgumentNullException; because the
            // method is an iterator, this check only runs when enumeration begins, not at the call
            // itself.
            if (string.IsNullOrEmpty(encodedPoints))
                throw new ArgumentNullException("encodedPoints");

            // Both inner loops below share this one cursor, so latitude and longitude chunks are
            // read from the string strictly in turn.
            var polylineChars = encodedPoints.ToCharArray();
            var index = 0;

            // Running totals in units of 1e-5 degrees; each encoded value is a delta from the
            // previous point, so the first point is measured from zero.
            var currentLat = 0;
            var currentLng = 0;
            int next5bits;

            // Each pass reads one latitude value and one longitude value and yields at most one
            // position.
            while (index < polylineChars.Length)
            {
                // calculate next latitude
                var sum = 0;
                var shifter = 0;
                do
                {
                    // A character minus 63 gives a 6-bit chunk: the low 5 bits carry data, and a
                    // value of 32 or more means another chunk follows.
                    next5bits = (int)polylineChars[index++] - 63;
                    // Chunks arrive least significant first, so each is shifted 5 bits further
                    // left; chunks 1 then 2 give sum 1 | (2 << 5) = 65.
                    sum |= (next5bits & 31) << shifter;
                    shifter += 5;
                } while (next5bits >= 32 && index < polylineChars.Length);

                // If the latitude used up the last character, no longitude is left to read, so the
                // half-built point is dropped and decoding stops.
                if (index >= polylineChars.Length)
                    break;

                // The low bit holds the sign: an even sum adds sum >> 1, so 4 adds +2, while an
                // odd sum adds the bitwise NOT, so 3 adds ~1, which is -2.
                currentLat += (sum & 1) == 1 ? ~(sum >> 1) : (sum >> 1);

                //calculate next longitude
                sum = 0;
                shifter = 0;
                do
                {
                    next5bits = (int)polylineChars[index++] - 63;
                    sum |= (next5bits & 31) << shifter;
                    shifter += 5;
                } while (next5bits >= 32 && index < polylineChars.Length);

                // Unlike the latitude check, the longitude may end on the very last character;
                // decoding stops here only when the input runs out while a continuation chunk is
                // still expected.
                if (index >= polylineChars.Length && next5bits >= 32)
                    break;

                currentLng += (sum & 1) == 1 ? ~(sum >> 1) : (sum >> 1);

                // Totals become degrees by dividing by 1e5, so totals of 3850000 and -12020000
                // give 38.5 and -120.2.
                yield return new Position()
                {
                    Latitude = Convert.ToDouble(currentLat) / 1E5,
                    Longitude = Convert.ToDouble(currentLng) / 1E5
                };
            }
        }

        /// <summary>
        /// Matches a directions response. The JSON-ignored getters derive path, distance and
        /// duration from the parsed legs and steps, not from overview_polyline or a leg's own
        /// distance and duration fields.
        /// </summary>
        public class Waypoints
        {
            public class GeocodedWaypoint
            {
                public string geocoder_status { get; set; }
                public string place_id { get; set; }
                public string[] types { get; set; }
            }

            public class Bounds
            {
                public Geolocation northeast { get; set; }
                public Geolocation southwest { get; set; }
            }

            public class Geolocation
            {
                public double lat { get; set; }
                public double lng { get; set; }
            }

            public class Route
            {
                public Bounds bounds { get; set; }
                public string copyrights { get; set; }
                public Leg[] legs { get; set; }
                public string summary { get; set; }
                public Polyline overview_polyline { get; set; }
                public int[] waypoint_order { get; set; }

                [JsonIgnore]
                public List<Geolocation> Path
                {
                    get
                    {
                        // Joins each leg's path in leg order, so the list runs from the route's
                        // first leg to its last.
                        return legs.AsNotNull().SelectMany(x => x.Path).ToList();
                    }
                }

                [JsonIgnore]
                public int DistanceMeters
                {
                    get
                    {
                        // A null or empty legs array gives 0 without summing.
                        if (!legs.HasItems()) return 0;
                        // Enumerable.Sum over int is checked, so a total above int.MaxValue throws
                        // OverflowException rather than wrapping.
                        return legs.Sum(x => x.DistanceMeters);
                    }
                }

                [JsonIgnore]
                public int DurationSeconds
                {
                    get
                    {
                        if (!legs.HasItems()) return 0;
                        return legs.Sum(x => x.DurationSeconds);
                    }
                }
            }

            /// <summary>
            /// Because Leg derives from Step, it also binds distance, duration, addresses and
            /// locations; its getters below ignore those fields and rebuild the totals from steps.
            /// </summary>
            public class Leg : Step
            {
                public Step[] steps { get; set; }

                [JsonIgnore]
                public List<Geolocation> Path
                {
                    get
                    {
                        if (!steps.HasItems()) return new List<Geolocation>();
                        // Each step adds its start location and then its end location, so a point
                        // shared by one step's end and the next step's start appears twice; no
                        // deduplication is done.
                        return steps.AsNotNull().SelectMany(x => x.StepPath).ToList();
                    }
                }

                [JsonIgnore]
                public int DistanceMeters
                {
                    get
                    {
                        if (!steps.HasItems()) return 0;
                        // A step with no distance object adds 0 through StepDistanceMeters, so
                        // partial data still sums.
                        return steps.Sum(x => x.StepDistanceMeters);
                    }
                }

                [JsonIgnore]
                public int DurationSeconds
                {
                    get
                    {
                        if (!steps.HasItems()) return 0;
                        return steps.Sum(x => x.StepDurationSeconds);
                    }
                }
            }

            /// <summary>
            /// Fits Google's text/value pairs, where text is the display form and value is the
            /// number the sum getters use.
            /// </summary>
            public class TextValuePair<T>
            {
                public string text { get; set; }
                public T value { get; set; }
            }

            public class Polyline
            {
                public string points { get; set; }
            }

            public class Step
            {
                public TextValuePair<int> distance { get; set; }
                public TextValuePair<int> duration { get; set; }

                public string end_address { get; set; }
                public Geolocation end_location { get; set; }

                public string start_address { get; set; }
                public Geolocation start_location { get; set; }

                public string html_instructions { get; set; }
                public Polyline polyline { get; set; }

                public string maneuver { get; set; }
                public string travel_mode { get; set; }

                [JsonIgnore]
                public List<Geolocation> StepPath
                {
                    get
                    {
                        // Builds at most two points and skips whichever location is missing, so a
                        // step with neither adds nothing to the leg's path.
                        var p = new List<Geolocation>();

                        if (start_location != null)
                            p.Add(start_location);
                        if (end_location != null)
                            p.Add(end_location);

                        return p;
                    }
                }

                [JsonIgnore]
                public int StepDistanceMeters
                {
                    get
                    {
                        // A missing distance counts as 0 instead of throwing, which keeps the leg
                        // and route sums working.
                        if (distance != null)
                            return distance.value;

                        return 0;
                    }
                }

                [JsonIgnore]
                public int StepDurationSeconds
                {
                    get
                    {
                        if (duration != null)
                            return duration.value;

                        return 0;
                    }
                }
            }

            public Route[] routes { get; set; }
            public bool is_roundtrip { get; set; }

            [JsonIgnore]
            public List<Geolocation> Path
            {
                get
                {
                    // Only routes[0] is read here and in the two getters below; any further routes
                    // are parsed but ignored.
                    if (!routes.HasItems()) return new List<Geolocation>();
                    return routes[0].Path;
                }
            }

            [JsonIgnore]
            public int DistanceMeters
            {
                get
                {
                    if (!routes.HasItems()) return 0;
                    return routes[0].DistanceMeters;
                }
            }

            [JsonIgnore]
            public int DurationSeconds
            {
                get
                {
                    if (!routes.HasItems()) return 0;
                    return routes[0].DurationSeconds;
                }
            }
        }

        public class Duration
        {
            public int value { get; set; }
            public string text { get; set; }
        }

        public class Distance
        {
            public int value { get; set; }
            public string text { get; set; }
        }

        public class Element
        {
            public string status { get; set; }
            public Duration duration { get; set; }
            public Distance distance { get; set; }
        }

        public class Row
        {
            public List<Element> elements { get; set; }
        }

        public class DistanceMatrixResponse
        {
            public string status { get; set; }
            public List<string> origin_addresses { get; set; }
            public List<string> destination_addresses { get; set; }
            /// <summary>
            /// Holds one row per origin with one element per destination, so rows[i].elements[j]
            /// pairs origin_addresses[i] with destination_addresses[j].
            /// </summary>
            public List<Row> rows { get; set; }
        }

        public class PlaceResult
        {
            public class PlaceDetails
            {
                public string id { get; set; }
                public string name { get; set; }
                public string url { get; set; }
                public string place_id { get; set; }
                public PhotoDetail[] photos { get; set; }
            }

            public class PhotoDetail
            {
                public string photo_reference { get; set; }
                public int height { get; set; }
                public int width { get; set; }

                /// <summary>
                /// Upper bounds on the requested photo size; a smaller known dimension is sent
                /// unchanged.
                /// </summary>
                static int maxWidth = 400;
                static int maxHeight = 320;

                public string Url
                {
                    get
                    {
                        // Without a usable photo_reference no request can be built, so an empty
                        // string is returned, and ImageSource then gives null.
                        if (!Utilities.IsValid(photo_reference))
                        {
                            return string.Empty;
                        }

                        //https://developers.google.com/places/web-service/photos
                        string url = "https://maps.googleapis.com/maps/api/place/photo";
                        var parameters = new Dictionary<string, string>()
                        {
                            { "photoreference", photo_reference },
                            { "key", API_KEY }
                        };

                        // Width takes priority and only one size parameter is sent: width 1200
                        // sends maxwidth=400, width 0 with height 200 sends maxheight=200, and
                        // both 0 send maxwidth=400.
                        if (width > 0)
                        {
                            parameters.Add("maxwidth", Math.Min(width, maxWidth).ToString());
                        }
                        else if (height > 0)
                        {
                            parameters.Add("maxheight", Math.Min(height, maxHeight).ToString());
                        }
                        else
                        {
                            parameters.Add("maxwidth", maxWidth.ToString());
                        }

                        return API.BuildUrl(url, parameters);
                    }
                }

                public ImageSource ImageSource
                {
                    get
                    {
                        var imageUrl = Url;
                        if (!Utilities.IsValid(imageUrl))
                        {
                            return null;
                        }

                        Uri uri = null;
                        // A malformed URL is swallowed and treated like a missing one, so callers
                        // get null rather than an exception.
                        try
                        {
                            uri = new Uri(imageUrl);
                        }
                        catch { }

                        if (uri != null)
                        {
                            return ImageSource.FromUri(uri);
                        }

                        return null;
                    }
                }
            }

            public PlaceDetails result { get; set; }
        }

        public class PlacePhotoResult
        {
            public string result { get; set; }
        }
    }

    //Simply map some local place_ids with a boolean
    public class FavoritePlaceModel : Model
    {
        public string user_id { get; set; }
        public string place_id { get; set; }
        public FavoritePlaceReason reason { get; set; }
        public bool is_favorite { get; set; }

        /// <summary>
        /// Merges each place's is_user_favorite into the stored favorites list and saves the list
        /// once at the end. A place matches an entry when its _id equals the entry's place_id. A
        /// null places argument throws at the foreach before anything is saved.
        /// </summary>
        public static async Task UpdateLocalFavorites(List<PlaceModel> places)
        {
            // Starts from the stored list; a missing list or a missing places collection is
            // replaced with an empty one, so the first call builds the list from scratch.
            var favoritesOnline = await Model.Load<FavoritePlaceListModel>(loadAsFile: false);
            if (favoritesOnline == null)
            {
                favoritesOnline = new FavoritePlaceListModel();
            }

            if (favoritesOnline.places == null)
            {
                favoritesOnline.places = new List<FavoritePlaceModel>();
            }

            // If places holds the same _id twice, the first one appends an entry and the second
            // one finds it and overwrites its flag, so the last one wins.
            foreach (var place in places)
            {
                //Add or Update
                var itemIndex = favoritesOnline.places.FindIndex(x => x.place_id == place._id);
                // FindIndex returns -1 when nothing matches, which sends the place to the append
                // branch; an existing entry only ever has is_favorite changed, never its reason or
                // user_id.
                if (itemIndex >= 0 && favoritesOnline.places.Count > itemIndex)
                {
                    if (favoritesOnline.places[itemIndex].is_favorite != place.is_user_favorite)
                    {
                        favoritesOnline.places[itemIndex].is_favorite = place.is_user_favorite;
                    }
                    continue;
                }
                else
                {
                    // New entries are marked user_selected and take the current user's id, or null
                    // when App.User is null.
                    favoritesOnline.places.Add(new FavoritePlaceModel()
                    {
                        place_id = place._id,
                        user_id = App.User?._id,
                        reason = FavoritePlaceReason.user_selected,
                        is_favorite = place.is_user_favorite
                    });
                }
            }

            // Saving happens once after the loop, so an exception inside the loop means nothing is
            // saved.
            await favoritesOnline.Save(true, false, null, null);
        }

        /// <summary>
        /// Sets is_user_favorite on every place with this id in every loaded survey, then saves
        /// App.Surveys tagged favorite_place_update, even if no place matched. It never touches a
        /// FavoritePlaceListModel, and when there are no surveys nothing is saved.
        /// </summary>
        public static async Task UpdateFavoritePlace(string place_id, bool favorite)
        {
            //Lookup all surveys...
            if (App.Surveys != null && App.Surveys.surveys.HasItems())
            {
                foreach (var survey in App.Surveys.surveys)
                {
                    if (survey.places.HasItems())
                    {
                        foreach (var place in survey.places.Where(x => x._id == place_id))
                        {
                            place.is_user_favorite = favorite;
                        }
                    }
                }

                //Save Surveys
                await App.Surveys.Save(true, false, null, "favorite_place_update");
            }
        }
    }

    public class FavoritePlaceListModel : Model
    {
        public List<FavoritePlaceModel> places { get; set; }
    }

    public class AssignmentHistoryModel
    {
        public int lifetime_earnings_cents { get; set; }
        /// <summary>
        /// Turns cents into a currency string in the current culture on each read, so 12345 reads
        /// as 123.45.
        /// </summary>
        public string lifetime_earnings_formatted { get { return (Convert.ToDouble(lifetime_earnings_cents) / 100d).ToString("C"); } }

        public int store_visits { get; set; }

        public List<AssignmentHistoryEntryModel> entries { get; set; }

        public Dictionary<string, string> status_descriptions { get; set; }

        public bool has_recent_uploads
        {
            get
            {
                // Rebuilds the whole recent_uploads list on every read just to test whether it is
                // empty.
                return recent_uploads.HasItems();
            }
        }

        public List<VisitHistoryModel> recent_uploads
        {
            get
            {
                // Flattens the visits of non-null entries, skips null visits, and keeps those
                // whose result_modify_date is later than the current UTC time; CompareTo compares
                // ticks only and ignores DateTime.Kind.
                return entries.AsNotNull().Where(x => x != null && x.visits.HasItems()).SelectMany(x => x.visits).Where(x => x != null && x.result_modify_date.CompareTo(DateTime.UtcNow) > 0).ToList();
            }
        }
    }

    public class AssignmentHistoryEntryModel
    {
        public string title { get; set; }

        public string title_and_reward
        {
            get
            {
                if (amount_cents > 0)
                {
                    // Title "Audit" with 250 cents pending gives "Audit - 2.50*" with the
                    // culture's currency symbol; an amount of zero or less falls through to the
                    // title alone.
                    return string.Format("{0} - {1:C}{2}", title, (Convert.ToDouble(amount_cents) / 100d), is_amount_pending ? "*" : "");
                }
                return string.Format("{0}", title);
            }
        }

        public string subtitle { get; set; }

        public string subtitle_and_date
        {
            get
            {
                //Assemble Subtitle + Date String
                StringBuilder subtitleStringBuilder = new StringBuilder();

                if (!string.IsNullOrEmpty(subtitle))
                {
                    subtitleStringBuilder.AppendFormat("{0} - ", subtitle);
                }

                // Dates are compared as local calendar days, so a range that falls within one
                // local day shows a single date.
                if (start_date_local.Date != end_date_local.Date)
                {
                    subtitleStringBuilder.AppendFormat("{0} - {1}", Utilities.ToAbbreviatedMonthString(start_date_local), Utilities.ToAbbreviatedMonthString(end_date_local));
                }
                else
                {
                    subtitleStringBuilder.AppendFormat("{0}", Utilities.ToAbbreviatedMonthString(start_date_local));
                }

                return subtitleStringBuilder.ToString();
            }
        }

        public string payout_status { get; set; }

        public DateTime payout_date { get; set; }
        public DateTime payout_date_local { get { return payout_date.ToLocalTime(); } }
        public string payout_date_formatted
        {
            get
            {
                // Requires a set payout date and a status equal to completed in any case; a null
                // status passes through Utilities.OnNull with an empty fallback before being
                // lowered.
                if (payout_date != default(DateTime) && Utilities.OnNull(payout_status, "").ToLower() == "completed")
                {
                    return string.Format("Last Paid on {0}", Utilities.ToAbbreviatedMonthString(payout_date_local));
                }
                return string.Empty;
            }
        }

        public int pending_payment_amount_cents { get; set; }

        /// <summary>
        /// Zero is special-cased and other amounts go through float before currency formatting,
        /// then get parentheses, so 1999 gives (19.99).
        /// </summary>
        public string pending_payment_amount_formatted { get { return string.Format("({0})", (pending_payment_amount_cents == 0 ? 0 : (Convert.ToSingle(pending_payment_amount_cents) / 100)).ToString("C")); } }

        public bool show_pending_payment
        {
            get
            {
                // Checks the lowered status_formatted, so the result depends on how
                // Utilities.ToTitleCase renders the raw status, whose underscores have already
                // become spaces.
                return status_formatted != null && status_formatted.ToLower().Equals("processing");
            }
        }

        public string completion_title
        {
            get
            {
                // Like subtitle_and_date, this compares local calendar days to choose between one
                // date and a range.
                if (start_date_local.Date == end_date_local.Date)
                {
                    return string.Format("Completed {0}", Utilities.ToAbbreviatedMonthString(start_date_local));
                }
                return string.Format("Completed {0} - {1}", Utilities.ToAbbreviatedMonthString(start_date_local), Utilities.ToAbbreviatedMonthString(end_date_local));
            }
        }

        public string status { get; set; }
        public string status_formatted
        {
            get
            {
                if (!string.IsNullOrEmpty(status))
                {
                    // pending_review becomes "pending review" before Utilities.ToTitleCase; a null
                    // or empty status is returned unchanged.
                    return Utilities.ToTitleCase(status.Replace("_", " "));
                }
                return status;
            }
        }

        public int amount_cents { get; set; }
        public bool is_amount_pending { get; set; }
        /// <summary>
        /// Zero shows as zero currency, and a pending amount gets a trailing asterisk even when it
        /// is zero.
        /// </summary>
        public string amount_cents_formatted { get { return ((amount_cents == 0 ? 0 : (Convert.ToSingle(amount_cents) / 100)).ToString("C") + (is_amount_pending ? "*" : "")); } }

        //Dates in the backend are forced to UTC
        public DateTime start_date { get; set; }
        /// <summary>
        /// ToLocalTime treats Utc and Unspecified kinds as UTC and returns Local kinds as they are,
        /// so parsed dates are converted unless they are already marked local.
        /// </summary>
        public DateTime start_date_local { get { return start_date.ToLocalTime(); } }

        public DateTime end_date { get; set; }
        public DateTime end_date_local { get { return end_date.ToLocalTime(); } }

        public int store_count { get; set; }

        public List<VisitHistoryModel> visits { get; set; }
    }

    public class HistoryDetailModel
    {
        public VisitHistoryModel visit { get; set; }
        public SurveyModel response { get; set; }
        public bool allowRestore { get; set; }
    }

    public class VisitHistoryModel
    {
        //Place Details
        public string title { get; set; }
        public string message { get; set; }
        public string place_address { get; set; }
        public string place_location_name { get; set; }

        public string payout_status { get; set; }
        public string result_status { get; set; }
        public string result_status_formatted { get; set; }
        /// <summary>
        /// A null payout_status gives just "Payment " because string.Format renders null as empty.
        /// </summary>
        public string combined_status { get { return string.Format("Payment {0}", payout_status); } }

        public DateTime payout_date { get; set; }
        public DateTime result_date { get; set; }
        public DateTime completed_date { get; set; }
        public DateTime completed_date_local { get { return completed_date.ToLocalTime(); } }
        public DateTime status_date { get; set; }
        public DateTime status_date_local { get { return status_date.ToLocalTime(); } }

        public int amount_cents { get; set; }

        public int hourly_reward_cents { get; set; }
        /// <summary>
        /// Always gives a currency string, including 0 for a zero rate.
        /// </summary>
        public string hourly_reward_cents_formatted { get { return (Convert.ToSingle(hourly_reward_cents) / 100).ToString("C"); } }

        public bool is_amount_pending { get; set; }
        public string amount_cents_formatted
        {
            get
            {
                // Blank for a zero amount and for invalidated results, so a view can hide the
                // amount line.
                if (amount_cents == 0 || !show_amount)
                {
                    return string.Empty;
                }

                return (Convert.ToDouble(amount_cents) / 100d).ToString("C") + (is_amount_pending ? "*" : "");
            }
        }

        [JsonIgnore]
        public bool show_amount
        {
            get
            {
                // The comparison ignores case, and a null result_status counts as not invalidated.
                return result_status == null || !result_status.ToLower().Equals("invalidated");
            }
        }

        public string result_id { get; set; }
        public string assignment_id { get; set; }

        public DateTime result_upload_date { get; set; }
        public DateTime result_modify_date { get; set; }

        public string status_note { get; set; }
        public string estimated_payment_window { get; set; }

        public int time_credit { get; set; }
        public string time_credit_formatted
        {
            get
            {
                if (time_credit > 0 && Utilities.IsValid(hourly_reward_cents_formatted))
                {
                    // time_credit is in minutes, so 90 becomes a TimeSpan shown as 01:30 through
                    // its hours and minutes parts.
                    TimeSpan time = TimeSpan.FromMinutes(time_credit);
                    return string.Format("Time Credited: {0} @ {1} per hour", time.ToString(@"hh\:mm"), hourly_reward_cents_formatted);
                }
                return string.Empty;
            }
        }

        public string payment_note
        {
            get
            {
                // An exact, case-sensitive match on completed; DateTime.MinValue equals
                // default(DateTime), so an unset payout date fails this branch.
                if (payout_date != DateTime.MinValue && payout_status == "completed")
                {
                    return string.Format("Paid: {0}", Utilities.ToAbbreviatedMonthString(payout_date.ToLocalTime()));
                }
                else if (!string.IsNullOrEmpty(estimated_payment_window) && payout_status != "completed")
                {
                    return estimated_payment_window;
                }
                return "";
            }
        }

        public string visit_note
        {
            get
            {
                StringBuilder visitString = new StringBuilder();
                //Uploaded Footer
                visitString.AppendFormat("Uploaded {0}", Utilities.ToAbbreviatedMonthString(completed_date_local));
                return visitString.ToString();
            }
        }
    }

    public class ReferralHistoryListModel
    {
        public List<ReferralHistoryModel> referrals { get; set; }

        public string referral_headline { get; set; }

        public string referral_info { get; set; }

        public List<string> how_to_steps { get; set; }

        public float referral_visit_reward_percentage { get; set; }

        [JsonIgnore]
        public int referral_visits_total
        {
            get
            {
                // Totals are recomputed from referrals on every read rather than stored.
                return referrals.AsNotNull().Sum(x => x.referral_visits);
            }
        }

        [JsonIgnore]
        public int referral_reward_cents_total
        {
            get
            {
                return referrals.AsNotNull().Sum(x => x.referral_reward_cents);
            }
        }

        [JsonIgnore]
        public string referral_reward_total_formatted { get { return (Convert.ToDouble(referral_reward_cents_total) / 100d).ToString("C"); } }

        [JsonIgnore]
        public int referral_count
        {
            get
            {
                return referrals.AsNotNull().Count();
            }
        }

        public string share_text { get; set; }

        public ReferralReward[] referral_promo_rewards { get; set; }
    }

    public class ReferralHistoryModel
    {
        public string referral_name { get; set; }

        public int referral_reward_cents { get; set; }

        public int referral_visits { get; set; }

        public DateTime join_date { get; set; }

        [JsonIgnore]
        public string referral_reward_formatted { get { return (Convert.ToDouble(referral_reward_cents) / 100d).ToString("C"); } }

        [JsonIgnore]
        public string referral_join_date_formatted
        {
            get
            {
                // The join date is turned into local time before formatting, so the shown day
                // follows the device's time zone.
                return string.Format("Joined {0}", Utilities.ToAbbreviatedMonthString(join_date.ToLocalTime()));
            }
        }
    }

    public class ReferralReward
    {
        public int reward_cents { get; set; }

        public string description { get; set; }

        [JsonIgnore]
        public string reward_cents_formatted { get { return (reward_cents == 0 ? 0 : Convert.ToSingle(reward_cents) / 100).ToString("C"); } }
    }
}
