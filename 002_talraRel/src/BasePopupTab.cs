/*
 * Base vertical stack for popup tabs; it adds only a Title string that callers set.
 */
using Survey.Helper;
using Xamarin.Forms;
namespace talraRel 
{ 
    public class BasePopupTab : StackLayout
    {
        public string Title { get; set; }

        public BasePopupTab()
        {
        }
    }
}
