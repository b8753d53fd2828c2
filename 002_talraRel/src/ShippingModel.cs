/*
 * Describes one shipment, with its destination address, tracking events and carrier, and derives
 * display strings from it. The JsonIgnore getters are computed labels that are not serialized: a
 * title, a comma-joined list of survey titles, a carrier tracking link and three address lines
 * built from the to address, each tolerating a missing address.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Survey.Helper;

namespace talraRel
{
	public class ShippingModel
	{
		public class TrackingDetail
		{
			public DateTime? datetime { get; set; }

			public string message { get; set; }

			public string status { get; set; }

			public TrackingLocation tracking_location { get; set; }
		}


		public class TrackingLocation
		{
			public string city { get; set; }

			public string country { get; set; }

			public DateTime? created_at { get; set; }

			public string state { get; set; }

			public DateTime? updated_at { get; set; }

			public string zip { get; set; }
		}

		public class Address
		{
			public string city { get; set; }
			public string carrier_facility { get; set; }

			public bool? residential { get; set; }

			public string email { get; set; }

			public string phone { get; set; }

			public string country { get; set; }

			public string zip { get; set; }

			public string state { get; set; }

			public string street2 { get; set; }

			public string street1 { get; set; }

			public string company { get; set; }

			public string name { get; set; }
			public string id { get; set; }
			public string message { get; set; }

		}

		public class ShippingMetaDataModel{
			public string survey_title { get; set; }
			public string survey_id { get; set; }
			public string user_full_name { get; set; }
		}

		/// <summary>
		/// tracking_url compares carrier to these exact, case-sensitive values; any other spelling
		/// takes the default branch.
		/// </summary>
		public const string USPS = "USPS";
		public const string FEDEX = "FEDEX";
		public const string UPS = "UPS";
		public string _id { get; set; }
		public string place_id { get; set; }
		public string[ ] survey_titles { get; set; }
		public string tracking_code { get; set; }
		public string carrier { get; set; }
		public string status { get; set; }
		public DateTime? est_delivery_date { get; set; }
		public double? weight { get; set; }
		public double? cost { get; set; }
		public string contents { get; set; }

		public Address to { get; set; }
		public List<TrackingDetail> tracking_details { get; set; }
		public double progress { get; set; }
		public bool should_hold_at_location { get; set; }
		public string fedex_hal_place_id { get; set; }

		public PlaceModel_Minimal fedex_hal_place { get; set; }

		public string public_url { get; set; }

		[JsonIgnore]
		public string title {
			get {
				// Carrier "UPS" with code "123" yields "UPS - 123" followed by a newline and the
				// tap hint.
				return $"{carrier} - {tracking_code}\n(Tap for Carrier Tracking)";
			}
		}

		[JsonIgnore]
		public string survey_titles_label {
			get {
				return !survey_titles.HasItems ( ) ? "" : string.Join (", ", survey_titles);
			}
		}

		[JsonIgnore]
		public string tracking_url {
			get {
				// Without a tracking code only public_url can serve as a link.
				if (string.IsNullOrEmpty (tracking_code)) {
					if (!string.IsNullOrEmpty (public_url))
						return public_url;
					return "";
				}

				switch (carrier) {
					case USPS:
						return $"https://tools.usps.com/go/TrackConfirmAction?qtc_tLabels1={tracking_code}";

					case FEDEX:
						return $"http://www.fedex.com/Tracking?tracknumbers={tracking_code}";

					case UPS:
						return $"https://www.ups.com/track?loc=en_US&tracknum={tracking_code}";
					// Unknown carriers fall back to public_url, or to an empty string when that is
					// empty too.
					default:
						if (!string.IsNullOrEmpty (public_url))
							return public_url;
						break;
				}

				return "";
			}
		}


		[JsonIgnore]
		public string address_name {
			get {
				// The null-conditional chain yields null when there is no address, rather than an
				// empty string.
				return to?.name.OnNullOrEmpty(to?.company);
			}
		}
		[JsonIgnore]
		public string address_street {
			get {
				// Street1 "1 Main St" and street2 "Apt 2" give "1 Main St Apt 2"; a blank street2
				// adds no trailing space, and a missing address gives an empty string.
				return $"{ to?.street1}{(string.IsNullOrEmpty(to?.street2)?"":" "+to?.street2)}";
			}
		}
		[JsonIgnore]
		public string address_city_state_zip {
			get {
				// Separators are added only after an earlier part: "Springfield", "IL", "62701"
				// gives "Springfield, IL 62701", a missing city gives "IL 62701", and only a zip
				// gives "62701".
				var addressLabel = "";
				if (!string.IsNullOrEmpty (to?.city))
					addressLabel += to?.city;
				if (!string.IsNullOrEmpty (to?.state))
					addressLabel += addressLabel == "" ? to?.state : ", " + to?.state;
				if (!string.IsNullOrEmpty (to?.zip))
					addressLabel += addressLabel == "" ? to?.zip : " " + to?.zip;

				return addressLabel;
			}
		}
	}
}
