/*
 * Serializable answer shapes for recognized text and for the rectangle where a barcode or text was
 * found.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class RecognizedTextAnswer
	{
		public string value { get; set; }
		public BoundsAnswer bounds { get; set; }
		public string image { get; set; }
	}

	public class BoundsAnswer
	{
		public double x { get; set; }
		public double y { get; set; }
		public double width { get; set; }
		public double height { get; set; }

		/// <summary>
		/// Left and Top become x and y, so the stored origin is the rectangle's top-left corner.
		/// </summary>
		public static BoundsAnswer FromForms(Rectangle formsRectangle){
			return new BoundsAnswer {
				x = formsRectangle.Left,
				y = formsRectangle.Top,
				width = formsRectangle.Width,
				height = formsRectangle.Height,
			};
		}
	}
}
