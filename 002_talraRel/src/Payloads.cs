/*
 * Defines payload objects that carry data and a typed result between alerts and the app. Each
 * derives from AlertPayload, whose result holds the outcome: a bool for rating and badge requests,
 * a list of status models for recommendations, and one status model for shipping. Recommendation
 * and shipping payloads read user input through small view interfaces set by their caller and pass
 * it to the API. The shipping payload can also compare entered address fields with the user's
 * stored contact info and write them back to the profile.
 */
using Newtonsoft.Json;
using Plugin.Toasts;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Result must have a parameterless constructor; result starts at its default and is set by
    /// callers or by subclass request methods.
    /// </summary>
    public class AlertPayload<Result> where Result : new()
    {
        public Result result { get; set; }
    }

    public class RatingRequestPayload : AlertPayload<bool> { }

    public class BadgeRequestPayload : AlertPayload<bool>
    {
        public string html { get; set; }
        /// <summary>
        /// Shares the html content as a PNG through the registered share helper; returns false only
        /// when the helper resolves to null, otherwise true after the share call completes.
        /// </summary>
        public async Task<bool> RequestSendManager()
        {
            IShareHelper shareHelper = DependencyService.Get<IShareHelper>();
            if (shareHelper != null)
            {
                await shareHelper.ShareHtmlPng(html);
                return true;
            }
            return false;
        }
    }

    public class RecommendationPayload : AlertPayload<List<AssignmentStatusModel>>
    {
        public RecommendationsModel recommendations { get; set; }
        public IRecommendationView view { get; set; }

        /// <summary>
        /// Prefers recommendations.title when valid; otherwise uses title through Utilities.OnNull
        /// with "Recommended Locations" as the default.
        /// </summary>
        public string preferred_title
        {
            get 
            {
                if(recommendations == null || !Utilities.IsValid(recommendations.title))
                {
                    return Utilities.OnNull(title, "Recommended Locations");
                }
                return recommendations.title;
            }
        }

        /// <summary>
        /// Unlike the title, there is no default label here, so a null subtitle is returned as is.
        /// </summary>
        public string preferred_subtitle
        {
            get
            {
                if (recommendations == null || !Utilities.IsValid(recommendations.subtitle))
                {
                    return subtitle;
                }
                return recommendations.subtitle;
            }
        }

        public string title { get; set; }
        public string subtitle { get; set; }

        public interface IRecommendationView
        {
            List<RecommendedLocationModel> active_recommendations { get; }
        }

        /// <summary>
        /// Sets result rather than returning it: an empty list when no view is set or it has no
        /// active recommendations, so BulkRequest is called only when there are locations to send.
        /// </summary>
        public async Task RequestActiveRecommendations()
        {
            if(view == null)
            {
                result = new List<AssignmentStatusModel>();
                return;
            }
            if (!view.active_recommendations.HasItems())
            {
                result = new List<AssignmentStatusModel>();
                return;
            }
            result = await App.Api.BulkRequest(view.active_recommendations, "recommendations_alert");
        }
    }

    public class ShippingRequestPayload : AlertPayload<AssignmentStatusModel>
    {
        public SurveyModel survey { get; set; }
        public PlaceModel place { get; set; }
        public TimeSpan deadline_span { get; set; }
        public string page_title { get; set; }
        public UserModel user { get; set; }

        public IShippingRequestView view { get; set; }

        public bool has_valid_address
        {
            // Reads the stored contact info only; false when the user or its contact info is null.
            get { return user?.contact_info != null && user.contact_info.has_valid_address; }
        }

        /// <summary>
        /// True only when a view exists, at least one address field was entered, and either the
        /// user has no contact info or some field differs from the stored one after lower-casing;
        /// entering "main st" against stored "Main St" with all else matching gives false.
        /// </summary>
        public bool requires_profile_update
        {
            get
            {
                if(view == null)
                {
                    return false;
                }
                if (!(Utilities.IsValid(view.input_address) || Utilities.IsValid(view.input_city) || Utilities.IsValid(view.input_state) || Utilities.IsValid(view.input_zipcode) || Utilities.IsValid(view.input_address2) || Utilities.IsValid(view.input_country)))
                {
                    return false;
                }
                return user?.contact_info == null
                    || Utilities.OnNull(view.input_address, "").ToLower() != Utilities.OnNull(user.contact_info.shipping_street1, "").ToLower()
                    || Utilities.OnNull(view.input_city, "").ToLower() != Utilities.OnNull(user.contact_info.shipping_city, "").ToLower()
                    || Utilities.OnNull(view.input_state, "").ToLower() != Utilities.OnNull(user.contact_info.shipping_state, "").ToLower()
                    || Utilities.OnNull(view.input_zipcode, "").ToLower() != Utilities.OnNull(user.contact_info.shipping_zip, "").ToLower()
                    || Utilities.OnNull(view.input_address2, "").ToLower() != Utilities.OnNull(user.contact_info.shipping_street2, "").ToLower()
                    || Utilities.OnNull(view.input_country, "").ToLower() != Utilities.OnNull(user.contact_info.country, "").ToLower();
            }
        }

        public bool has_valid_shipping_address
        {
            // Every field but input_address2 is required, so the second address line is optional.
            get { return Utilities.IsValid(view.input_address) && Utilities.IsValid(view.input_city) && Utilities.IsValid(view.input_state) && Utilities.IsValid(view.input_zipcode) && Utilities.IsValid(view.input_country); }
        }

        public interface IShippingRequestView
        {
            string input_address { get; }
            string input_city { get; }
            string input_state { get; }
            string input_zipcode { get; }
            string input_country { get; }
            string input_address2 { get; }
        }

        /// <summary>
        /// Passes the stored survey, place, deadline and page title to the API and returns the
        /// status instead of setting result.
        /// </summary>
        public async Task<AssignmentStatusModel> Request()
        {
            return await App.Api.Request(survey, place, deadline_span, page_title, false, null);
        }

        /// <summary>
        /// Edits a clone of the user rather than user itself, creating contact info on the clone
        /// when it has none, then copies all six view fields into the country and shipping fields.
        /// </summary>
        public async Task<bool> UpdateProfile()
        {
            if(view == null)
            {
                return false;
            }
            UserModel userClone = Utilities.Clone(user);
            if (userClone.contact_info == null)
            {
                userClone.contact_info = new ContactInfoModel();
            }
            userClone.contact_info.country = view.input_country;
            userClone.contact_info.shipping_zip = view.input_zipcode;
            userClone.contact_info.shipping_street1 = view.input_address;
            userClone.contact_info.shipping_city = view.input_city;
            userClone.contact_info.shipping_state = view.input_state;
            userClone.contact_info.shipping_street2 = view.input_address2;
            UserModel response = await API.RequestUserUpdate(userClone, false, false);
            // Success is judged solely by a valid token on the returned user.
            return Utilities.IsValid(response.token);
        }
    }
}
