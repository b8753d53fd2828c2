/*
 * Pairs a Xamarin.Forms map pin with a place status, label text and badge count, which it formats
 * as short display text.
 */
using Xamarin.Forms.Maps;
namespace talraRel
{
    public class ExtendedPin
    {
        public MapPage.MapPlaceStatus PlaceStatus;
        public string LabelText;
        public Pin Pin;
        public int BadgeCount;

        public string BadgeCountString
        {
            get
            {
                // Counts of 9 or less, including zero and negatives, print as digits; 10 or more
                // show as "9+".
                if (BadgeCount <= 9)
                {
                    return BadgeCount.ToString();
                }
                else
                {
                    return "9+";
                }
            }
        }
    }
}
