/*
 * Holds one answer to a survey question as serialized with Newtonsoft.Json; the JsonIgnore members
 * are derived views over the stored fields and never reach the JSON. Because value and photo are
 * typed object, they can hold a plain string, a string array or, after deserialization, a JArray,
 * and the helper getters turn those shapes into string arrays.
 */
using System;
using System.Collections.Generic;
using Survey.TransitionLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talraRel
{
	public class AnswerModel : ITransitionAnswer
	{
		public string question_id { get; set; }

		public string question_key {
			get;
			set;
		}

		/// <summary>
		/// Reads mirror question_key and writes are discarded, so the key can only change through
		/// question_key.
		/// </summary>
		[ JsonIgnore ]
		public string key {
			get { return question_key; }
			set { }
		}

		public string product_id { get; set; }
        public string product { get; set; }

        public string barcode { get; set; }

		public object value { get; set; }

		/// <summary>
		/// Returns a string[] value as is and wraps anything else in one element via ToString; a
		/// null value yields a single empty string, never null.
		/// </summary>
		[ JsonIgnore ]
		public string [] values {
			get {
				if (value is string [ ]) {
					return (string [ ])value;
				}
				return new string [ ] { value == null ? "" : value.ToString ( ) };
			}
			set {
			}
		}

		[ JsonIgnore ]
		public bool is_multiple { get; set; }


		[ JsonIgnore ]
		public bool is_inventory {
			get {
				return !string.IsNullOrEmpty (product_id);
			}
		}

		/// <summary>
		/// A JArray is parsed into strings, an empty string gives null, and any other shape that is
		/// not a string[] fails the cast. A null value throws on GetType, so it ends in the catch
		/// like every cast or parse failure and returns null.
		/// </summary>
		[ JsonIgnore ]
		public string [ ] valueToStringArray {
			get {
				try {
					if (value.GetType ( ) == typeof (JArray)) {
						return JsonConvert.DeserializeObject<string [ ]> (value.ToString ( ));
					} else {
                        return string.IsNullOrEmpty (value.ToString ())? null : (string [ ])value;
					}
				} catch {
					return null;
				}

			}
		}

		/// <summary>
		/// Unlike valueToStringArray, a single string photo is wrapped in a one-element array;
		/// empty strings, null photos and non-string shapes return null.
		/// </summary>
		[ JsonIgnore ]
		public string [ ] photoToStringArray {
			get {
				try {
					if (photo.GetType ( ) == typeof (JArray)) {
						return JsonConvert.DeserializeObject<string [ ]> (photo.ToString ( ));
					} else {
                        return string.IsNullOrEmpty (photo.ToString ()) ? null : new string [ ] { (string)photo };
					}

				} catch {
					return null;
				}

			}
		}

		public object data {
			get;
			set;
		}

		public DateTime last_answered_at {
			get;
			set;
		}

		public double latitude {
			get;
			set;
		}

		public double longitude {
			get;
			set;
		}

		public double? geo_accuracy { get; set; }

		public object photo {
			get;
			set;
		}

		public string video {
			get;
			set;
		}

		public bool shown_to_user { get; set; }

		public bool disabled_out_of_stock { get; set; }

		public bool disabled_not_carried { get; set; }

		public List<KeyValuePair<string, string>> other_choices { get; set; }

		public List<BarcodeAnswer> barcode_list { get; set; }

        public List<RecognizedTextAnswer> recognized_text { get; set; }

        public bool is_ocr_evaluated_price { get; set; }
        public string user_selected_list_price { get; set; }
    }
}
