/*
 * Picker that applies a given style on construction; a null style leaves the default.
 */
using Xamarin.Forms;


namespace talraRel.Standard
{
    public class CustomPicker : Picker
    {
        public CustomPicker(Style style = null)
        {
            if (style != null)
                this.Style = style;
        }
    }
}
