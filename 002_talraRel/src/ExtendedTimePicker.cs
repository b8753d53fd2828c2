/*
 * A time picker that carries a 24-hour flag fixed at construction.
 */
namespace talraRel
{
    public class ExtendedTimePicker : Xamarin.Forms.TimePicker
    {
        public bool is24Hour;

        public ExtendedTimePicker(bool is24)
        {
            is24Hour = is24;
        }
    }
}
