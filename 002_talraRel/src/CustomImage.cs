/*
 * Image carrying a border width and color, the color defaulting to UI.White.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CustomImage : Image
	{
		public int BorderWidth { get; set;}
		public Color BorderColor { get; set;} = UI.White;
	}
}
