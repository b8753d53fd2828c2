/*
 * Bundles a place, its survey, a reward and a job count for display. Only store_image_url is
 * written to JSON. Every other member is either set in code or computed on each read from place or
 * reward, so the display strings follow those values.
 */
using Xamarin.Forms;

using Newtonsoft.Json;

namespace talraRel
{
	public class CombinedPlaceModel
	{
        /// <summary>
        /// The url of the store image
        /// </summary>
        public string store_image_url { get; set; }

        [JsonIgnore]
		public PlaceModel place {get;set;}

		[JsonIgnore]
		public SurveyModel survey {get;set;}

		[JsonIgnore]
        public double reward { get; set; }

        [JsonIgnore]
        public string reward_string { get { return this.reward.ToString("C"); } }

        [JsonIgnore]
        public int available_jobs { get; set; }

        [JsonIgnore]
        public CustomDimension[] ga_dimensions { get { return CustomDimension.GetModelIdDimensions(place: place?._id).ToArray(); } }

        [JsonIgnore]
        public string distance_string { get { return place?.distance_miles_string; } }

        [JsonIgnore]
        public Color distance_color { get { return place != null ? place.distance_color : Xamarin.Forms.Color.Black; } }

        /// <summary>
        /// Only counts above 1 get the plural: 3 gives "3 Jobs Available!", and 1 gives "1 Job
        /// Available!".
        /// </summary>
        [JsonIgnore]
        public string jobs_available_string { get { return $"{available_jobs} Job{(available_jobs > 1 ? "s" : "")} Available!"; } }
    }
}
