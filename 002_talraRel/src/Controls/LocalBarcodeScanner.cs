/*
 * Holds the settings for one barcode scan, builds the JPEG file name for a scanned code, and works
 * out a smaller capture size that fits the class-wide size limits. SurveyScanSession carries three
 * sets of SurveyBarcode results.
 */
using System.Text;
using Xamarin.Forms;

namespace talraRel.Controls
{
	public class BarcodeScanSettings
	{
		/// <summary>
		/// These limits are static and can be changed, so every instance shares them and
		/// GetOuputMediaSettings reads their values at the time of the call.
		/// </summary>
		public static int IMAGE_CAPTURE_MAX_WIDTH = 640;
		public static int IMAGE_CAPTURE_MAX_HEIGHT = 800;
		public static int IMAGE_CAPTURE_QUALITY = 90;

		public bool capture_text { get; set; }
		public bool capture_image { get; set; }
		public string assignment_id { get; set; }
		public string question_id { get; set; }
		public string product_id { get; set; }
		public float photo_quality_float { get; set; }

		public float jpeg_quality_ios { get; set; }
		public float jpeg_quality_android { get; set; }

		/// <summary>
		/// For assignment "7" and question "3" this gives "_a-7_q-3". When Utilities.IsValid
		/// accepts product_id "9", it gives "_a-7_q-3_p-9".
		/// </summary>
		public string OutputMediaPostfix { 	get {
				var text = new StringBuilder(string.Format("_a-{0}_q-{1}", assignment_id, question_id));
				if(Utilities.IsValid(product_id)){
					text.Append(string.Format("_p-{0}", product_id));
				}
				return text.ToString();
			} 
		}

		/// <summary>
		/// For barcode "123" with the suffix above, the path is "b-123_a-7_q-3.jpg".
		/// </summary>
		public string GetOutputMediaPath(string barcode){
			return string.Format("b-{0}{1}.jpg", barcode, OutputMediaPostfix);
		}

		public ImageSettings GetOuputMediaSettings(int currentWidth, int currentHeight)
		{
			// A zero side would make the scale meaningless, so a default ImageSettings is returned
			// with nothing set here.
			if (currentWidth == 0 || currentHeight == 0)
			{
				return new ImageSettings();
			}
			int width = currentWidth;
			int height = currentHeight;
			// A wider image is limited by width; a taller or square one is limited by height.
			// 1280x960 scales by 0.5 to 640x480, and 1000x1000 scales by 0.8 to 800x800. The int
			// casts truncate, and images already inside the limits are left as they are.
			if (width > height)
			{
				if (width > IMAGE_CAPTURE_MAX_WIDTH)
				{
					float scale = ((float)IMAGE_CAPTURE_MAX_WIDTH) / width;
					height = (int)(((float)height) * scale);
					width = (int)(((float)width) * scale);
				}
			}
			else
			{
				if (height > IMAGE_CAPTURE_MAX_HEIGHT)
				{
					float scale = ((float)IMAGE_CAPTURE_MAX_HEIGHT) / height;
					height = (int)(((float)height) * scale);
					width = (int)(((float)width) * scale);
				}
			}

			var imageSettings = new ImageSettings
            {
                width = width,
                height = height,
                quality = BarcodeScanSettings.IMAGE_CAPTURE_QUALITY
			};

            return imageSettings;
		}
	}

	public class SurveyScanSession
	{
		public System.Collections.Generic.IEnumerable<SurveyBarcode> NewlyRecognizedCodes { get; set; }
		public System.Collections.Generic.IEnumerable<SurveyBarcode> NewlyLocalizedCodes { get; set; }
		public System.Collections.Generic.IEnumerable<SurveyBarcode> AllRecognizedCodes { get; set; }
	}
}
