/*
 * Holds one scanned barcode's data, symbology, image name, recognized text entries and bounds;
 * TotalTextValue, left out of JSON, passes the recognized text values to
 * SurveyTextRecognition.TotalTextValue.
 */
using System.Collections.Generic;
using System.Linq;
using talraRel.Controls;
using Survey.Helper;

namespace talraRel
{
	public class BarcodeAnswer
	{
		public string data { get; set; }
		public string symbology { get; set; }
		public string image_name { get; set; }

		public List<RecognizedTextAnswer> recognized_text { get; set; }
		public BoundsAnswer bounds { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public int TotalTextValue
		{
			get
			{
				// recognized_text may be null, so it goes through AsNotNull before each entry's
				// value is projected.
				return SurveyTextRecognition.TotalTextValue(recognized_text.AsNotNull().Select(x => x.value));
			}
		}
	}
}
