/*
 * Models for survey listings, assignment offers, response actions and project preferences, mostly
 * JSON shapes whose computed display properties are marked JsonIgnore so they aren't serialized.
 * SurveysGetModel turns a fetch reply into a SurveyListModel. AssignmentOfferSummaryModel derives
 * its display strings from raw fields and the device position in App.Position. ResponseAction
 * keeps a static table that pairs availability predicates with handlers.
 * ProjectPreferenceListModel turns server preferences and options into selectors, each with one
 * preselected choice whenever options exist.
 */
using System;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Collections.Generic;
using Xamarin.Forms.Maps;
using System.Linq;
using System.Threading.Tasks;
using PCLStorage;
using Survey.Helper;
using talraRel.Standard;

namespace talraRel
{
    public class ProjectsHeaderModel
    {
        public string title { get; set; }
        public int count { get; set; }
        public SurveyCategoryDescriptionModel description { get; set; }

        public override string ToString()
        {
            return $"{title} ({count})";
        }

        public ProjectsListSort sort { get; set; }
        /// <summary>
        /// The "G" format gives the enum member name; underscores become spaces and the result is
        /// uppercased, so a member A_B shows as "A B".
        /// </summary>
        public string sort_string => sort.ToString("G").Replace("_", " ").ToUpper();

        /// <summary>
        /// Equality uses title alone, so a header whose count, sort or description changed still
        /// matches the old one in collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            var header = obj as ProjectsHeaderModel;
            if (header == null)
            {
                return false;
            }

            return header.title == title;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals because only title is hashed; title must be non-null here or
            // this throws.
            return title.GetHashCode();
        }
    }

    public class SurveysGetModel
    {
        public System.Collections.ObjectModel.ObservableCollection<SurveyModel> surveys { get; set; }
        public List<SurveyCategoryDescriptionModel> category_descriptions { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
        public List<AssignmentOfferSummaryModel> active_offers { get; set; }
        public List<AssignmentOfferSummaryModel> request_clusters { get; set; }
        public string error_message { get; set; }
        public string instructions { get; set; }
        public double msa_radius_miles { get; set; }
        public Dictionary<string, List<AssignmentBonusModel>> assignment_bonuses { get; set; }

        public SurveyListModel AsSurveyList
        {
            get
            {
                // Carries over only surveys, category descriptions and position; offers, bonuses,
                // messages and radius are left behind. The surveys collection is the same
                // instance, not a copy.
                var result = new SurveyListModel()
                {
                    surveys = surveys,
                    category_descriptions = category_descriptions,
                    latitude = latitude,
                    longitude = longitude
                };
                return result;
            }
        }
    }

    public class OrderSheetRequestModel
    {
        public List<InventoryItemModel> items { get; set; }
        public List<QuestionModel> questions { get; set; }
    }

    public class AssignmentOfferSummaryModel
    {
        public string _id { get; set; }
        public string message { get; set; }
        public double amount { get; set; }
        public int available_count { get; set; }
        public DateTime end_time { get; set; }
        public bool is_request_cluster { get; set; }
        public bool is_claim_cluster { get; set; }
        public bool is_bulk_offer { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
        public OfferEstimate estimate { get; set; }
        public List<OfferSummarySurveyPlace> survey_places { get; set; }
        public DateTime? enabled_at { get; set; }
        public bool is_hourly { get; set; }
        public double estimated_hours { get; set; }
        public string generated_offer_batch_id { get; set; }

        [JsonIgnore]
        public string estimated_hours_formatted
        {
            get
            {
                // A zero estimate yields an empty string rather than "Estimated Hours: 0".
                return estimated_hours != 0 ? $"Estimated Hours: {estimated_hours.ToString()}" : string.Empty;
            }
        }

        public List<AssignmentBonusModel> bonuses { get; set; }

        [JsonIgnore]
        public bool has_bonus => bonuses.HasItems();

        [JsonIgnore]
        public List<SurveyPlace> generated_survey_places { get; set; }

        [JsonIgnore]
        public GoogleModels.Waypoints waypoints { get; set; }

        [JsonIgnore]
        public bool hide_distance { get; set; }

        [JsonIgnore]
        public string enabled_at_string
        {
            get
            {
                // Empty when unset, MinValue, or already past. The check compares against UtcNow,
                // so enabled_at is treated as UTC before being shown in local time with the
                // general short "g" pattern.
                if (enabled_at == null || enabled_at == DateTime.MinValue || enabled_at < DateTime.UtcNow) return "";
                return $"Starting: {enabled_at.Value.ToLocalTime().ToString("g")}";
            }
        }

        [JsonIgnore]
        public string reward_string
        {
            get
            {
                if (amount.IsZero()) return string.Empty;
                // The "C" format uses the current culture's currency symbol and decimals.
                return $"{amount:C}";
            }
        }

        [JsonIgnore]
        public string end_time_string
        {
            get
            {
                // Empty for an unset or past end time. Otherwise it shows local time as
                // month/day/year with a 12-hour clock.
                if (end_time == DateTime.MinValue || end_time < DateTime.UtcNow) return "";
                return $"Offer Expires: {end_time.ToLocalTime().ToString("MM/dd/yyyy, h:mm tt")}";
            }
        }

        /// <summary>
        /// Request clusters never show an end time, even when one is set and in the future.
        /// </summary>
        [JsonIgnore]
        public bool show_end_time_string => !is_request_cluster && !string.IsNullOrEmpty(end_time_string);

        [JsonIgnore]
        public string available_count_string
        {
            get
            {
                if (available_count == 0) return string.Empty;
                return $"Stores: {available_count}";
            }
        }

        [JsonIgnore]
        public double distance
        {
            get
            {
                // Returns 0 without a valid device position, or when either offer coordinate is
                // exactly 0. The PlaceModel.FlatEarth result is passed to MetersToMiles, so it is
                // taken as meters.
                if (App.Position == null || !App.Position.IsValid() || latitude == 0 || longitude == 0) return 0;
                return Utilities.MetersToMiles(PlaceModel.FlatEarth(App.Position.Latitude, App.Position.Longitude,
                    latitude, longitude));
            }
        }

        [JsonIgnore]
        public string distance_string
        {
            get
            {
                // Repeats the distance guard and adds hide_distance, so a 0 from distance never
                // shows as a real distance.
                if (hide_distance || App.Position == null || !App.Position.IsValid() || latitude == 0 || longitude == 0) return string.Empty;
                var distanceString = Utilities.MilesToDistanceString(distance);

                return $"Avg. Distance From You: {distanceString}";
            }
        }

        [JsonIgnore]
        public string estimated_route_string
        {
            // Null when the offer carries no estimate.
            get { return estimate?.estimated_miles_string; }
        }

        [JsonIgnore]
        public string message_string
        {
            get
            {
                // A server message wins; request clusters otherwise get a fixed label, and every
                // other offer gets an empty string.
                if (!string.IsNullOrEmpty(message)) return message;
                if (is_request_cluster) return $"Special Request Offer";
                return "";
            }
        }
    }

    public class SurveyCategoryDescriptionModel
    {
        public const string SURVEY_CATEGORY = "Surveys";
        public const string MESSAGES_CATEGORY = "Messages";
        public const string MERCHANDISING_CATEGORY = "Merchandising";
        public const string SHIPMENT_REQUIRED_CATEGORY = "Shipment Required";

        public string name { get; set; }
        public string description { get; set; }
        public int sort_key { get; set; }
    }

    /// <summary>
    /// Callers can pick the entries whose isAvailable holds for a response. The three Edit entries
    /// are mutually exclusive and cover every case: uploading gives "upload started", a
    /// non-uploading revision or unexpired timer gives "Edit", and anything else gives "timer
    /// expired".
    /// </summary>
    public class ResponseAction : ISimpleAction
    {
        public delegate bool IsAvailableDelegate(SurveyModel response);

        public delegate System.Threading.Tasks.Task OnSelectedDelegate(CustomPage page, SurveyModel response);

        public IsAvailableDelegate isAvailable { get; set; }
        public OnSelectedDelegate onSelected { get; set; }

        public string title { get; set; }
        public bool is_destructive { get; set; }

        public static readonly List<ResponseAction> Actions = new List<ResponseAction>()
        {
            new ResponseAction()
            {
                title = "Edit",
                isAvailable = new IsAvailableDelegate((response) =>
                {
                    return !response.is_uploading && (response.is_revision || !response.assignment_in_progress_time_expired);
                }),
                onSelected = new OnSelectedDelegate(async(page, survey) =>
                {
                    // The "Edit" entry opens ResponsePage for the response.
                    await page.Navigation.PushAsync(new ResponsePage(survey), App.ShouldAnimate);
                })
            },

            new ResponseAction()
            {
                title = "Edit (Disabled, assignment timer expired)",
                isAvailable = new IsAvailableDelegate((response) =>
                {
                    // The two disabled Edit entries have empty handlers, so selecting them does
                    // nothing.
                    return !response.is_uploading && !response.is_revision && response.assignment_in_progress_time_expired;
                }),
                onSelected = new OnSelectedDelegate(async (page, survey) => {})
            },

            new ResponseAction()
            {
                title = "Edit (Disabled, upload started)",
                isAvailable = new IsAvailableDelegate((response) =>
                {
                    return response.is_uploading;
                }),
                onSelected = new OnSelectedDelegate(async (page, survey) => {})
            },

            new ResponseAction()
            {
                title = "Continue",
                isAvailable = new IsAvailableDelegate((response) =>
                {
                    // Only linear responses still "in_progress" can continue, and they open the
                    // linear page rather than ResponsePage.
                    return response.is_linear && response.GetStatus() == "in_progress";
                }),
                onSelected = new OnSelectedDelegate(async (page, survey) => await page.Navigation.PushAsync(new ResponsePage_Linear(survey), App.ShouldAnimate))
            },

            new ResponseAction()
            {
                title = "Delete",
                isAvailable =  new IsAvailableDelegate((response) =>
                {
                    // Available for every non-linear response, whatever its upload state.
                    return !response.is_linear;
                }),
                onSelected = new OnSelectedDelegate(async (page, survey) =>
                {
                    // Nothing happens unless the user confirms. Busy is shown before the delete
                    // request is awaited.
                    if(await page.DisplayAlert("Delete?", "Are you sure you want to delete this visit?", "Yes", "No", true, false, $"Response delete requested. survey id: {survey?._id}, place id: {survey?.place?._id}, assignment id: {survey?.place?.assignment_non_null?._id}")){
                        ((CustomPage)page).Busy();
                        await API.RequestDeleteResponse(survey, survey.place, survey.place?.assignment_non_null);
                        // Matches only when the runtime type is exactly UploadPage, so a subclass
                        // of UploadPage isn't notified.
                        if (page.GetType() == typeof(UploadPage))
                        {
                            ((UploadPage) page).DeleteResponseRequested(survey);
                        }
                    }
                }),
                is_destructive = true
            }
        };
    }
    
    public class PlaceCountsModel
    {
        public int RewardCents { get; set; }
        public int PlaceCount { get; set; }
        
        /// <summary>
        /// The reward argument is stored as RewardCents.
        /// </summary>
        public PlaceCountsModel(int reward, int count)
        {
            RewardCents = reward;
            PlaceCount = count;
        }
    }

    public class ProjectPreferenceListModel
    {
        public List<PreferenceChoiceModel> preference_options { get; set; }
        public Dictionary<string, string> project_type_descriptions { get; set; }
        public List<ProjectPreferenceModel> preferences { get; set; }
        public string title_message { get; set; }
        public string error_message { get; set; }

        [JsonIgnore]
        public List<SelectorModel> PreferenceSelectors
        {
            get
            {
                // Null preferences and those not enabled for the user produce no selector.
                // project_type run through ToProper is passed to OnNullOrEmpty as the fallback
                // when project_type_label is missing.
                var result = new List<SelectorModel>();
                if (preferences == null) return result;
                foreach(var p in preferences.Where(x => x != null && x.enabled_for_user))
                {
                    result.Add(new SelectorModel()
                    {
                        label = p.project_type_label.OnNullOrEmpty(p.project_type.ToProper()),
                        description = GetProjectDescription(p),
                        choices = GetProjectChoices(p)
                    });
                }

                return result;
            }


        }

        [JsonIgnore]
        List<ChoiceModel> PreferenceChoices
        {
            get
            {
                // Builds fresh ChoiceModel objects on every get, so GetProjectChoices can mark one
                // selected without affecting other selectors. Options that aren't user-selectable
                // are left out.
                var choices = new List<ChoiceModel>();
                foreach(var p in preference_options.AsNotNull())
                {
                    if (p != null && p.user_selectable)
                    {
                        choices.Add(new ChoiceModel()
                        {
                            label = p.label,
                            value = p.value,
                        }); 
                    }
                }
                return choices;
            }
        }

        public string GetProjectDescription(ProjectPreferenceModel p)
        {
            // Returns an empty string when there are no descriptions or no entry for this project
            // type.
            if (project_type_descriptions.HasItems() && project_type_descriptions.ContainsKey(p.project_type))
            {
                return project_type_descriptions[p.project_type];
            }
            return "";
        }

        public void SyncPreferences(List<ProjectPreferenceModel> projectPreferences)
        {
            // Stores the given list itself; later changes to it show up in PreferenceSelectors.
            preferences = projectPreferences;
        }
        
        List<ChoiceModel> GetProjectChoices(ProjectPreferenceModel p)
        {
            var hasSelectedChoice = false;
            var choices = PreferenceChoices;
            // The preference is looked up again by project_type, and the first match wins when
            // types repeat. Its stored value selects the choice with an equal value; otherwise the
            // first choice is selected. With options [weekly, monthly], a preference of monthly
            // selects monthly, while an unknown or invalid value selects weekly.
            if (p != null && preferences?.FirstOrDefault(x => x != null && x.project_type == p.project_type) != null)
            {
                var preference = preferences.First(x => x != null && x.project_type.Equals(p.project_type));
                ChoiceModel choice = null;
                if (preference.preference.IsValid())
                {
                    if ((choice = choices.FirstOrDefault(x => x.value.Equals(preference.preference))) != null)
                    {
                        hasSelectedChoice = true;
                        choice.selected = true;
                    }
                }
            }

            if (!hasSelectedChoice && choices.HasItems())
            {
                choices.First().selected = true;
            }
            return choices;
        }
        
    }
        
    public class PreferenceChoiceModel
    {
        public string value { get; set; }
        public string label { get; set; }
        public bool user_selectable { get; set; }
    }
    

    public class ProjectPreferenceModel
    {
        public string project_type { get; set; }
        public string preference { get; set; }
        public bool enabled_for_user { get; set; }
        public string project_type_label { get; set; }
    }
}
