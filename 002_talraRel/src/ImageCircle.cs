/*
 * An Image subclass that adds nothing, marked for linker preservation.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace talraRel
{
	[Preserve(AllMembers = true)]
    public class ImageCircle : Image
    {
    }
}
