/*
 * Defines plain serializable shapes for a location fix, a user's mailing and shipping address,
 * social tokens, one day's availability window and notification opt-outs. ContactInfoModel and
 * NotificationSettingsModel derive from Model, which lets UserModel copy them as nested parts of a
 * user. Apart from has_valid_address, these types carry no behavior.
 */
using System;
using Newtonsoft.Json;

namespace talraRel
{
    public class LocationModel
    {
        public DateTime? timestamp { get; set; }
        public string survey_id { get; set; }
        public string place_id { get; set; }
        public string assignment_id { get; set; }
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public string reason { get; set; }
        public double? accuracy { get; set; }
        public bool is_mock { get; set; }
        public DateTime? fallback_timestamp { get; set; }
    }

    public class ContactInfoModel : Model
    {
        /// <summary>
        /// Order matters here: UserModel.CountryInt stores a position in this array, and position
        /// 0, "US", is what it reports and stores for unknown or out-of-range values.
        /// </summary>
        public static string[] Countries = new string[] { "US", "CA" };

        public string zipcode { get; set; }
        public string phone_number { get; set; }
        public string country { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }

        /// <summary>
        /// True only when all five mailing fields pass Utilities.IsValid; the shipping_* fields
        /// play no part. JsonIgnore keeps this derived flag out of serialized JSON.
        /// </summary>
        [JsonIgnore]
        public bool has_valid_address
        {
            get
            {
                return Utilities.IsValid(this.zipcode)
                    && Utilities.IsValid(this.country)
                    && Utilities.IsValid(this.address)
                    && Utilities.IsValid(this.city)
                    && Utilities.IsValid(this.state);
            }
        }
        /// <summary>
        /// A shipping address held apart from the mailing fields above; has_valid_address does not
        /// require it.
        /// </summary>
        public string shipping_company { get; set; }
        public string shipping_street1 { get; set; }
        public string shipping_street2 { get; set; }
        public string shipping_city { get; set; }
        public string shipping_state { get; set; }
        public string shipping_zip { get; set; }
    }

    public class SocialIntegrationsModel
    {
        public string facebook_token { get; set; }
        public string linkedin_token { get; set; }
        public string twitter_token { get; set; }
    }

    public class UserAvailabilityModel
    {
        public DayOfWeek day_of_week { get; set; }
        public DateTime date { get; set; }
        public bool not_available { get; set; }
        public TimeSpan? start_time { get; set; }
        public TimeSpan? end_time { get; set; }
    }

    public class NotificationSettingsModel : Model
    {
        public bool opted_out_of_promo_pushes { get; set; }
        public bool opted_out_of_demo { get; set; }
        public bool opted_out_of_reset { get; set; }
        public bool notify_on_referral { get; set; }
        public bool notify_on_response_approval { get; set; }
    }
}
