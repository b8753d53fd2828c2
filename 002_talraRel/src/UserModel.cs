/*
 * Models one app user: account and device identity, profile and contact details, preferences,
 * ranking and probation data, serialized with Newtonsoft.Json. Preference options live in static
 * lists that are rebuilt on every read, and the *_index properties translate between a stored
 * value string and its position in those lists, reading -1 or 0 when the string is empty or
 * unknown. Wrapper properties marked JsonIgnore reach into the nested contact_info and
 * notification_settings, creating them when written (CountryInt even when read). The constructor
 * and UpdateAppInfo fill device fields from App, IsProfileChange compares an edited model against
 * this one, and Copy also copies both nested models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace talraRel
{
    public class UserModel : Model
    {
        /// <summary>
        /// Returns the member name from a lambda: u =&gt; u.email gives "email", and u =&gt;
        /// u.contact_info.zipcode gives "zipcode". The body is cast straight to MemberExpression,
        /// so a lambda whose body is anything else, such as a method call or constant, throws
        /// InvalidCastException.
        /// </summary>
        public static string PropertyName<T>(System.Linq.Expressions.Expression<Func<UserModel, T>> property) => ((System.Linq.Expressions.MemberExpression)property.Body).Member.Name;

        public static System.TimeSpan CACHE_TIME = System.TimeSpan.FromDays(366);

        /// <summary>
        /// Travel-distance options in display order; positions 0 to 3 are what
        /// preferred_travel_index reads and writes, so reordering the list changes which stored
        /// value an index means. Each access builds a new list, so edits to a returned list are not
        /// kept.
        /// </summary>
        public static List<ChoiceModel> preferred_travel_choices
        {
            get
            {
                return new List<ChoiceModel>()
                {
                    new ChoiceModel() { value = TravelDistanceFiveMiles, label = "5 miles" },
                    new ChoiceModel() { value = TravelDistanceTwentyMiles, label = "20 miles" },
                    new ChoiceModel() { value = TravelDistanceFiftyMiles, label = "50 miles" },
                    new ChoiceModel() { value = TravelDistanceUnlimited, label = "More than 50 miles" },
                };
            }
        }

        /// <summary>
        /// Contact-method options, rebuilt on each read, so the index getter below builds the list
        /// twice, once for Any and once for FindIndex. The _id values only tag entries; lookups
        /// here go by value.
        /// </summary>
        public static List<ChoiceModel> preferred_contact_method_choices
        {
            get
            {
                return new List<ChoiceModel>()
                {
                    new ChoiceModel() { _id = "choice1", value = "email", label = "Email" },
                    new ChoiceModel() { _id = "choice2", value = "app", label = "App (push notifications)" },
                    new ChoiceModel() { _id = "choice3", value = "phone", label = "Phone (call)" },
                    new ChoiceModel() { _id = "choice4", value = "text", label = "Phone (text)" },
                };
            }
        }

        /// <summary>
        /// Vehicle options, led by the "not_set" entry whose position 0 is what
        /// vehicle_access_index reports for an empty or unknown stored value.
        /// </summary>
        public static List<ChoiceModel> vehicle_access_choices
        {
            get
            {
                return new List<ChoiceModel>()
                {
                    new ChoiceModel() { value = "not_set", label = "---" },
                    new ChoiceModel() { value = "none", label = "No access to vehicle / Use transit" },
                    new ChoiceModel() { value = "bike", label = "Bike / Motorcycle / 2-wheeled vehicle" },
                    new ChoiceModel() { value = "compact_car", label = "Compact Car" },
                    new ChoiceModel() { value = "full_size_car", label = "Full Size Car / Small Suv" },
                    new ChoiceModel() { value = "large_suv", label = "Large Suv / Mini-Van" },
                    new ChoiceModel() { value = "pickup_truck", label = "Pickup Truck / Full Sized Van" },
                    new ChoiceModel() { value = "commercial_van", label = "Commercial Van or Box Truck" },
                };
            }
        }

        /// <summary>
        /// Hour options; no string field maps to these, and the selection is kept only as the plain
        /// integer preferred_hours_index.
        /// </summary>
        public static List<ChoiceModel> preferred_hours
        {
            get
            {
                return new List<ChoiceModel>()
                {
                    new ChoiceModel() { value = "morning", label = "In the morning." },
                    new ChoiceModel() { value = "noon", label = "Around noon." },
                    new ChoiceModel() { value = "evening", label = "During the evening." },
                };
            }
        }

        /// <summary>
        /// Referral-source options, again led by "not_set" so that position 0 is what
        /// app_referral_type_index reports when the stored value is missing or unrecognized.
        /// </summary>
        public static List<ChoiceModel> app_referral_type_choices
        {
            get
            {
                return new List<ChoiceModel>()
                {
                    new ChoiceModel() { value = "not_set", label = "---" },
                    new ChoiceModel() { value = "app_store_search", label = "Searched Google Play or iTunes" },
                    new ChoiceModel() { value = "app_store_recommended", label = "Google Play or iTunes recommended your app" },
                    new ChoiceModel() { value = "facebook", label = "Facebook" },
                    new ChoiceModel() { value = "craigslist", label = "Craigslist ad" },
                    new ChoiceModel() { value = "referral", label = "Referred by a friend" },
                    new ChoiceModel() { value = "web_search", label = "Web search" },
                    new ChoiceModel() { value = "indeed", label = "Indeed" },
                    new ChoiceModel() { value = "flyer", label = "I saw your flyer" },
                    new ChoiceModel() { value = "reddit", label = "Reddit post" },
                    new ChoiceModel() { value = "other", label = "Other" }
                };
            }
        }

        public DateTime last_checked { get; set; }
        public DateTime last_profile_update { get; set; }

        // user info
        public string _id { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string organization_id { get; set; } = "5400f57518c44e1e5032ee69";
        public string token { get; set; }
        public string notification_token { get; set; }
        public string device_type { get; set; }
        public string locale { get; set; } = "en";
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string app_version { get; set; }
        public string device_id { get; set; }
        public string device_os_version { get; set; }
        public string device_model { get; set; }
        public bool unrestricted { get; set; }
        public string registration_code { get; set; }
        public string referral_code { get; set; }
        public string referral_signup { get; set; }

        public ContactInfoModel contact_info { get; set; }

        public SocialIntegrationsModel social_media_integrations { get; set; }

        public NotificationSettingsModel notification_settings { get; set; }

        /// <summary>
        /// Defaults to "paypal", so IsPaypalCashout is true for a new model until another method
        /// string is assigned.
        /// </summary>
        public string payment_method { get; set; } = "paypal";

        public bool is_sketch { get; set; }
        public bool profile_pic_uploaded { get; set; }
        public string preferred_contact_method { get; set; }
        /// <summary>
        /// Holds one of the TravelDistance* strings below or an empty string; the miles, meters and
        /// index properties are all derived from it.
        /// </summary>
        public string preferred_travel_distance { get; set; }

        /// <summary>
        /// Miles used when the stored distance string matches none of the four constants, including
        /// null and empty.
        /// </summary>
        public const double TravelDistanceDefaultMiles = 25;
        public const string TravelDistanceFiveMiles = "five_miles";
        public const string TravelDistanceTwentyMiles = "twenty_miles";
        public const string TravelDistanceFiftyMiles = "fifty_miles";
        /// <summary>
        /// Stored for the "More than 50 miles" choice; preferred_travel_distance_miles turns it
        /// into 75.
        /// </summary>
        public const string TravelDistanceUnlimited = "more_than_fifty_miles";

        public string vehicle_access { get; set; }
        public string app_referral_type { get; set; }
        public string msa_name { get; set; }
        public int msa_ranking { get; set; }
        public int msa_percentile { get; set; }
        public int msa_leaderboard_rating_cache { get; set; }
        public bool msa_ranking_enabled { get; set; }
        public bool is_phone_confirmed { get; set; }
        public bool no_shortcode { get; set; }
        /// <summary>
        /// DateTime.MinValue, the default for an unset DateTime, means no probation;
        /// is_on_probation treats any other date as being on probation.
        /// </summary>
        public DateTime probation_date { get; set; }
        [JsonIgnore]
        public bool is_on_probation
        {
            get
            {
                return probation_date != DateTime.MinValue;
            }
        }
        public string selected_probation_reason { get; set; }
        public string probation_notes_external { get; set; }
        public bool disable_payment_request { get; set; }
        /// <summary>
        /// MinValue here means not opted out; the OptedOut property reads and writes this date.
        /// </summary>
        public DateTime optout_date { get; set; }
        public LicenseDataModel license_data { get; set; }
        public bool allow_license_scan { get; set; }
        /// <summary>
        /// Maps the stored string to miles by exact, case-sensitive match: "twenty_miles" gives 20,
        /// "more_than_fifty_miles" gives 75, and null, empty or any other text such as
        /// "Twenty_Miles" falls to the 25-mile default. JsonIgnore keeps this derived value out of
        /// serialized JSON.
        /// </summary>
        [JsonIgnore]
        public double preferred_travel_distance_miles
        {
            get
            {
                switch (preferred_travel_distance)
                {
                    case TravelDistanceFiveMiles:
                        return 5;
                    case TravelDistanceTwentyMiles:
                        return 20;
                    case TravelDistanceFiftyMiles:
                        return 50;
                    case TravelDistanceUnlimited:
                        return 75;
                    default:
                        return TravelDistanceDefaultMiles;
                }
            }
        }
        /// <summary>
        /// The same distance in meters, got by passing the miles value, the 25-mile default
        /// included, to Utilities.MilesToMeters.
        /// </summary>
        [JsonIgnore]
        public double preferred_travel_distance_meters
        {
            get
            {
                return Utilities.MilesToMeters(this.preferred_travel_distance_miles);
            }
        }
        /// <summary>
        /// Position of the stored distance in preferred_travel_choices for pickers: "fifty_miles"
        /// reads as 2.
        /// </summary>
        [JsonIgnore]
        public int preferred_travel_index
        {
            get
            {
                // An unset or unknown value shows as -1, so no choice appears selected while the
                // miles getter treats that same value as 25.
                if (String.IsNullOrEmpty(this.preferred_travel_distance) 
                    || !preferred_travel_choices.Any(x => x.value == this.preferred_travel_distance))
                {
                    return -1;
                }
                else
                {
                    // Reached only after Any has found a match, so FindIndex cannot return -1
                    // here.
                    return preferred_travel_choices.FindIndex(x => x.value == this.preferred_travel_distance);
                }
            }
            set
            {
                // Any index outside 0 to 3, such as -1 from a picker with nothing selected, clears
                // the stored string, which then reads back as 25 miles; index 3 stores
                // "more_than_fifty_miles".
                if(value < 0 || value >= preferred_travel_choices.Count)
                {
                    // assume whole world is okay
                    this.preferred_travel_distance = string.Empty;
                }
                else
                {
                    this.preferred_travel_distance = preferred_travel_choices[value].value;
                }
            }
        }
        /// <summary>
        /// Same scheme for the contact method: "phone" reads as 2, and an empty or unrecognized
        /// string reads as -1 so no option appears selected.
        /// </summary>
        [JsonIgnore]
        public int preferred_contact_method_index
        {
            get
            {
                if (String.IsNullOrEmpty(this.preferred_contact_method)
                    || !preferred_contact_method_choices.Any(x => x.value == this.preferred_contact_method))
                {
                    return -1;
                }
                else
                {
                    return preferred_contact_method_choices.FindIndex(x => x.value == this.preferred_contact_method);
                }
            }
            set
            {
                // An out-of-range index stores an empty string rather than keeping the previous
                // method, and that empty string reads back as -1.
                if (value < 0 || value >= preferred_contact_method_choices.Count)
                {
                    this.preferred_contact_method = string.Empty;
                }
                else
                {
                    this.preferred_contact_method = preferred_contact_method_choices[value].value;
                }
            }
        }

        /// <summary>
        /// Unlike the travel and contact indexes, an empty or unknown vehicle value reads as 0, the
        /// "---" not_set entry, so a picker always has an option selected.
        /// </summary>
        [JsonIgnore]
        public int vehicle_access_index
        {
            get
            {
                if (String.IsNullOrEmpty(this.vehicle_access)
                    || !UserModel.vehicle_access_choices.Any(x => x.value == this.vehicle_access))
                {
                    return 0;
                }
                else
                {
                    return UserModel.vehicle_access_choices.FindIndex(x => x.value == this.vehicle_access);
                }
            }
            set
            {
                // Index 0 stores the literal "not_set" while an out-of-range index stores an empty
                // string; both read back as 0, but IsProfileChange compares the raw strings and
                // sees them as different.
                if (value < 0 || value >= UserModel.vehicle_access_choices.Count)
                {
                    this.vehicle_access = string.Empty;
                }
                else
                {
                    this.vehicle_access = UserModel.vehicle_access_choices[value].value;
                }
            }
        }

        /// <summary>
        /// Works like vehicle_access_index: "reddit" reads as 9, and an empty or unknown value
        /// reads as 0, the not_set entry.
        /// </summary>
        [JsonIgnore]
        public int app_referral_type_index
        {
            get
            {
                if (String.IsNullOrEmpty(this.app_referral_type)
                    || !UserModel.app_referral_type_choices.Any(x => x.value == this.app_referral_type))
                {
                    return 0;
                }
                else
                {
                    return UserModel.app_referral_type_choices.FindIndex(x => x.value == this.app_referral_type);
                }
            }
            set
            {
                // Valid positions run 0 to 10 over the eleven options; anything else stores an
                // empty string.
                if (value < 0 || value >= UserModel.app_referral_type_choices.Count)
                {
                    this.app_referral_type = string.Empty;
                }
                else
                {
                    this.app_referral_type = UserModel.app_referral_type_choices[value].value;
                }
            }
        }

        public bool do_not_text { get; set; }
        public int user_score { get; set; }
        public string error_message { get; set; }
        public bool notifications_disabled { get; set; }
        public DateTime? registration_date { get; set; }
        public bool open_to_map_page { get; set; }
        public string paypal_email { get; set; }
        public List<RatingModel> ratings { get; set; }
        public string pending_email_update { get; set; }
        public ProjectPreferenceListModel project_preference_list { get; set; }
        public bool is_shown_registration_steps { get; set; }
        public bool show_shipping_step { get; set; }
        public bool show_onboarding_request_step { get; set; }
        public bool show_minimal_registration { get; set; }
        public bool is_previously_registered { get; set; }
        public string previously_registered_email { get; set; }
        public string parent_email { get; set; }
        public string previously_registered_user_id { get; set; }
        public bool should_block_registration { get; set; }
        public bool disable_app { get; set; }
        public string blocked_registration_message { get; set; }
        public bool has_car { get; set; }
        public bool available_weekends { get; set; }
        public bool available_saturdays { get; set; }
        public bool available_sundays { get; set; }
        public bool available_recurring { get; set; }
        public int registration_experience { get; set; }

        /// <summary>
        /// A raw position in preferred_hours with no bounds check and no string counterpart;
        /// IsProfileChange compares the number directly.
        /// </summary>
        public int preferred_hours_index { get; set; }

        public string email_status { get; set; }
        public List<string> work_attributes { get; set; }

        public bool is_status_gold { get; set; }
        public DateTime status_gold_date_promote { get; set; }

        /// <summary>
        /// Whole hours since registration_date, rounded down: a date 50.5 hours ago gives 50, and
        /// one half an hour in the future gives -1. Null when no date is set or the computation
        /// throws. DateTime.Subtract ignores DateTimeKind, so the stored value is taken as if it
        /// were UTC.
        /// </summary>
        [JsonIgnore]
        public int? account_age
        {
            get
            {
                if (!registration_date.HasValue) return null;

                try
                {
                    return (int)Math.Floor(
                        DateTime.UtcNow.Subtract(this.registration_date.Value).TotalHours
                    );
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A non-empty token is all that counts as logged in; the token itself is not checked here.
        /// </summary>
        public bool IsLoggedIn()
        {
            return !string.IsNullOrEmpty(token);
        }
        /// <summary>
        /// Exact, case-sensitive match against "paypal", which is also the default payment_method.
        /// </summary>
        public bool IsPaypalCashout()
        {
            return payment_method == "paypal";
        }

        /// <summary>
        /// Joins first and last name with one space and trims, so a missing part leaves no stray
        /// space: "Ann" with a null last name gives "Ann".
        /// </summary>
        [JsonIgnore]
        public string full_name
        {
            get
            {
                return (Utilities.OnNull(this.first_name, "") 
                    + " " + Utilities.OnNull(this.last_name, "")).Trim();
            }
        }

        /// <summary>
        /// Reading returns null while contact_info is missing and does not create it; writing
        /// creates contact_info first, so even assigning null leaves a non-null contact_info
        /// behind.
        /// </summary>
        [JsonIgnore]
        public string PhoneNumber
        {
            get
            {
                if(this.contact_info != null)
                {
                    return this.contact_info.phone_number;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if(this.contact_info == null)
                {
                    this.contact_info = new ContactInfoModel();
                }
                this.contact_info.phone_number = value;
            }
        }
        /// <summary>
        /// Position of the country in ContactInfoModel.Countries: "CA" reads as 1, and null or an
        /// unlisted code reads as 0, so pickers show "US" without it being stored. Unlike the other
        /// wrappers, reading also creates a missing contact_info.
        /// </summary>
        [JsonIgnore]
        public int CountryInt
        {
            get
            {
                if (this.contact_info == null)
                {
                    this.contact_info = new ContactInfoModel();
                }
                int index = Array.IndexOf(ContactInfoModel.Countries, this.contact_info.country);
                if(index >= 0)
                {
                    return index;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                if (this.contact_info == null)
                {
                    this.contact_info = new ContactInfoModel();
                }
                // Out-of-range values are pulled to 0, so setting 5 or -1 stores "US"; country
                // never ends up null through this setter.
                int safeValue = (value < 0 || value >= ContactInfoModel.Countries.Length) ? 0 : value;
                this.contact_info.country = ContactInfoModel.Countries[safeValue];
            }
        }
        /// <summary>
        /// Same pattern as PhoneNumber for the zip code: null on read while contact_info is
        /// missing, created on write.
        /// </summary>
        [JsonIgnore]
        public string Zipcode
        {
            get
            {
                if (this.contact_info != null)
                {
                    return this.contact_info.zipcode;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (this.contact_info == null)
                {
                    this.contact_info = new ContactInfoModel();
                }
                this.contact_info.zipcode = value;
            }
        }

        /// <summary>
        /// Same pattern as PhoneNumber for the street address.
        /// </summary>
        [JsonIgnore]
        public string Address
        {
            get
            {
                if (this.contact_info != null)
                {
                    return this.contact_info.address;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (this.contact_info == null)
                {
                    this.contact_info = new ContactInfoModel();
                }
                this.contact_info.address = value;
            }
        }

        /// <summary>
        /// The notification wrappers read false while notification_settings is missing and create
        /// it on write, so assigning false still creates a settings object whose other flags start
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool OptedOutOfPromoPushes
        {
            get
            {
                if(this.notification_settings != null)
                {
                    return this.notification_settings.opted_out_of_promo_pushes;
                }
                return false;
            }
            set
            {
                if (this.notification_settings == null)
                {
                    this.notification_settings = new NotificationSettingsModel();
                }
                this.notification_settings.opted_out_of_promo_pushes = value;
            }
        }

        [JsonIgnore]
        public bool OptedOutOfDemo
        {
            get
            {
                if (this.notification_settings != null)
                {
                    return this.notification_settings.opted_out_of_demo;
                }
                return false;
            }
            set
            {
                if (this.notification_settings == null)
                {
                    this.notification_settings = new NotificationSettingsModel();
                }
                this.notification_settings.opted_out_of_demo = value;
            }
        }

        [JsonIgnore]
        public bool OptedOutOfReset
        {
            get
            {
                if (this.notification_settings != null)
                {
                    return this.notification_settings.opted_out_of_reset;
                }
                return false;
            }
            set
            {
                if (this.notification_settings == null)
                {
                    this.notification_settings = new NotificationSettingsModel();
                }
                this.notification_settings.opted_out_of_reset = value;
            }
        }

        /// <summary>
        /// Opt-out is kept as a date rather than a flag: true stamps the current UTC time,
        /// replacing any earlier stamp even when already opted out, and false resets it to
        /// MinValue.
        /// </summary>
        [JsonIgnore]
        public bool OptedOut
        {
            get
            {
                return optout_date != DateTime.MinValue;
            }
            set
            {
                optout_date = value ? DateTime.UtcNow : DateTime.MinValue;
            }
        }

        [JsonIgnore]
        public bool NotifyReferral
        {
            get
            {
                if (this.notification_settings != null)
                {
                    return this.notification_settings.notify_on_referral;
                }
                return false;
            }
            set
            {
                if (this.notification_settings == null)
                {
                    this.notification_settings = new NotificationSettingsModel();
                }
                this.notification_settings.notify_on_referral = value;
            }
        }

        [JsonIgnore]
        public bool NotifyResponseApproval
        {
            get
            {
                if (this.notification_settings != null)
                {
                    return this.notification_settings.notify_on_response_approval;
                }
                return false;
            }
            set
            {
                if (this.notification_settings == null)
                {
                    this.notification_settings = new NotificationSettingsModel();
                }
                this.notification_settings.notify_on_response_approval = value;
            }
        }

        /// <summary>
        /// Chooses device_type from the platform: Android first, otherwise the Xamarin.Forms idiom
        /// gives "ipad" for tablets and "iphone" for phones; any other idiom leaves device_type
        /// null.
        /// </summary>
        public UserModel()
        {
            if (App.IsAndroid)
            {
                device_type = "android";
            }
            else if (!App.IsAndroid && Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Tablet)
            {
                device_type = "ipad";
            }
            else if (!App.IsAndroid && Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone)
            {
                device_type = "iphone";
            }
        }

        // setup device info
        public void UpdateAppInfo()
        {
            // Each field is overwritten only when App supplies a non-empty value, so earlier
            // values stay otherwise. app_version is gated on App.Version but filled from
            // App.GetAppVersionString.
            if(!String.IsNullOrEmpty(App.Version))
            {
                app_version = App.GetAppVersionString(App.IsAndroid);
            }
            if (!String.IsNullOrEmpty(App.DeviceId))
            {
                device_id = App.DeviceId;
            }

            if (!String.IsNullOrEmpty(App.DeviceOsVersion))
            {
                device_os_version = App.DeviceOsVersion;
            }

            if (!String.IsNullOrEmpty(App.DeviceModel))
            {
                device_model = App.DeviceModel;
            }

            // The notification token is copied only on Android; on other platforms
            // notification_token is left as it is.
            if(App.IsAndroid && !String.IsNullOrEmpty(App.DeviceToken))
            {
                notification_token = App.DeviceToken;
            }

            // Repeats the constructor's device_type choice, so a model loaded with some other
            // value is set to the current platform's type.
            if (App.IsAndroid)
            {
                device_type = "android";
            }
            else if (!App.IsAndroid && Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Tablet)
            {
                device_type = "ipad";
            }
            else if (!App.IsAndroid && Xamarin.Forms.Device.Idiom == Xamarin.Forms.TargetIdiom.Phone)
            {
                device_type = "iphone";
            }
        }

        /// <summary>
        /// True when the edited model differs in any compared field, or carries a non-empty
        /// password, which counts as a change on its own. A null changeModel always counts as a
        /// change, because int and bool members such as preferred_hours_index never equal null.
        /// email, contact_info city and state, shipping_company, available_weekends and the demo
        /// and reset opt-outs are not compared.
        /// </summary>
        public bool IsProfileChange(UserModel changeModel)
        {
            // Object.Equals compares strings by value and treats two nulls as equal, so a missing
            // contact_info matches one whose compared fields are all null. A missing
            // notification_settings does not match one with false flags, since a null bool? never
            // equals false, and that pair reports a change.
            return !(
                Object.Equals(this.first_name, changeModel?.first_name) &&
                Object.Equals(this.last_name, changeModel?.last_name) &&
                Object.Equals(this.contact_info?.address, changeModel?.contact_info?.address) &&
                Object.Equals(this.contact_info?.zipcode, changeModel?.contact_info?.zipcode) &&
                Object.Equals(this.contact_info?.country, changeModel?.contact_info?.country) &&
                Object.Equals(this.contact_info?.phone_number, changeModel?.contact_info?.phone_number) &&
                Object.Equals(this.paypal_email, changeModel?.paypal_email) &&
                Object.Equals(this.preferred_travel_distance, changeModel?.preferred_travel_distance) &&
                Object.Equals(this.preferred_hours_index, changeModel?.preferred_hours_index) &&
                Object.Equals(this.has_car, changeModel?.has_car) &&
                Object.Equals(this.available_saturdays, changeModel?.available_saturdays) &&
                Object.Equals(this.available_sundays, changeModel?.available_sundays) &&
                Object.Equals(this.available_recurring, changeModel?.available_recurring) &&
                Object.Equals(this.do_not_text, changeModel?.do_not_text) &&
                Object.Equals(this.notification_settings?.notify_on_referral, changeModel?.notification_settings?.notify_on_referral) &&
                Object.Equals(this.notification_settings?.notify_on_response_approval, changeModel?.notification_settings?.notify_on_response_approval) &&
                Object.Equals(this.notification_settings?.opted_out_of_promo_pushes, changeModel?.notification_settings?.opted_out_of_promo_pushes) &&
                Object.Equals(this.preferred_contact_method, changeModel?.preferred_contact_method) &&
                Object.Equals(this.vehicle_access, changeModel?.vehicle_access) &&
                Object.Equals(this.contact_info?.shipping_state, changeModel?.contact_info?.shipping_state) &&
                Object.Equals(this.contact_info?.shipping_city, changeModel?.contact_info?.shipping_city) &&
                Object.Equals(this.contact_info?.shipping_street1, changeModel?.contact_info?.shipping_street1) &&
                Object.Equals(this.contact_info?.shipping_street2, changeModel?.contact_info?.shipping_street2) &&
                Object.Equals(this.contact_info?.shipping_zip, changeModel?.contact_info?.shipping_zip) &&
                Object.Equals(this.registration_experience, changeModel?.registration_experience) &&
                string.IsNullOrEmpty(changeModel?.password) &&
                Object.Equals(this.optout_date, changeModel?.optout_date)
                );
        }

        /// <summary>
        /// Starts from base.Copy, then replaces contact_info and notification_settings with what
        /// their own Copy returns; a null nested model stays as base.Copy left it. Other nested
        /// members such as license_data, ratings and project_preference_list keep whatever
        /// base.Copy set.
        /// </summary>
        public override UserModel Copy()
        {
            UserModel ret = (UserModel) base.Copy();
            if (this.contact_info != null)
            {
                ret.contact_info = (ContactInfoModel)this.contact_info.Copy();
            }
            if (this.notification_settings != null)
            {
                ret.notification_settings = (NotificationSettingsModel)this.notification_settings.Copy();
            }
            return ret;
        }
    }
}
