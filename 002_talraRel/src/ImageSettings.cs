/*
 * Holds integer width, height and quality values for image settings.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class ImageSettings
    {
        public int width { get; set; }
        public int height { get; set; }
        public int quality { get; set; }
    }
}
