/*
 * A Switch subclass that adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CustomSwitch : Switch
	{
		public CustomSwitch()
		{
		}
	}
}
