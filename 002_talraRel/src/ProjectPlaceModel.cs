/*
 * Holds the minimal stored data of a survey place and derives display values from it. Distance is
 * recomputed on every read from App.Position through PlaceModel.FlatEarth in meters. It is then
 * converted to miles for the label and colour. None of the derived values is serialized.
 * TravelEstimateModel carries a distance and an expected time.
 */
using Xamarin.Forms.Maps;
using System.Net.Http;
using Xamarin.Forms.Internals;
using Xamarin.Forms;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using PCLStorage;
using Survey.TransitionLogic;
using Survey.Helper;

namespace talraRel
{
    public class TravelEstimateModel
    {
        public double distance { get; set; }

        public double expected_time { get; set; }
    }

	public class PlaceModel_Minimal : Model
	{
		/// <summary>
		/// either location._id or response._id -- scoped to Project PlaceId
		/// </summary>
		public string _id { get; set; }

		public string survey_id {get;set;}

        public string location_name { get; set; }

        public string brand { get; set; }

        public int store_number { get; set; }

        /// <summary>
        /// The unique id for the store <para />e.g. LOC000000
        /// </summary>
        public string store_identifier { get; set; }

		public string address {get;set;}
		public string city {get;set;}
		public string state {get;set;}
		public string zip {get;set;}

		[JsonIgnore]
		public double distance
		{
			// Not cached: each read of distance_miles_string, distance_color or
			// location_name_with_distance runs a new calculation against the current App.Position.
			get{ return PlaceModel.FlatEarth(App.Position, this);}
		}
		[JsonIgnore]
		public string distance_miles_string {
			get {
                double distance_miles = Utilities.MetersToMiles(this.distance);
                // Below 0.1 miles a fixed label is used; otherwise one decimal is shown, e.g. 2.46
                // miles gives "2.5 mi". "N1" also adds group separators, so 1234.5 gives "1,234.5
                // mi".
                if (distance_miles < 0.1)
                {
                    return "< 0.1 mi";
                } else
                {
                    return distance_miles.ToString("N1") + " mi";
                }
			}
		}

		[JsonIgnore]
		public Color distance_color {
			get
			{
				double distance_miles = Utilities.MetersToMiles(this.distance);
				// Bands: under 3 miles is highlighted, 3 up to 60 is black, and 60 or more is
				// grey; e.g. 10 miles is black.
				if (distance_miles < 3) { //3 miles
					return UI.Highlight;

				} else if (distance_miles < 60) { //60 miles
					return UI.Black;
				} else {
					return UI.PlaceholderGrey;
				}
			}
		}

		[JsonIgnore]
		public string location_name_with_distance
		{
			get
			{
				return string.Format ("{0} ({1})", location_name, distance_miles_string);
			}
		}

		[JsonIgnore]
        public string location { get { return this.city + ", " + this.state + " " + this.zip; } }

            [JsonIgnore]
		public string address_and_location
		{
			get{
				return string.Format ("{0}, {1}", this.address, this.location);
			}
		}

		[JsonIgnore]
        public bool has_address { get { return !string.IsNullOrEmpty(this.address); } }

		public double latitude { get; set; }
		public  double longitude { get; set; }

		public int radius {get;set;}

		public int reward_cents {get;set;}

		public Xamarin.Forms.Maps.Position ToMapsPosition()
		{
			return new Xamarin.Forms.Maps.Position (latitude, longitude);
		}

		public string GetDistanceFromLocationString(Xamarin.Forms.Maps.Position p)
		{
			// Same thresholds and formatting as distance_miles_string, but measured from the given
			// map position instead of App.Position. The coordinates are copied into a
			// talraRel.Position for FlatEarth.
			double distance_miles = Utilities.MetersToMiles(PlaceModel.FlatEarth(new talraRel.Position() { Latitude = p.Latitude, Longitude = p.Longitude }, this));
            if (distance_miles < 0.1)
            {
                return "< 0.1 mi";
            }
            else
            {
                return distance_miles.ToString("N1") + " mi";
            }
        }
	}
}
