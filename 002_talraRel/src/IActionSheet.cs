/*
 * Awaitable action sheet on a given page, taking any number of button labels.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public interface IActionSheet
    {
        Task<string> DisplayActionSheet(Page p, string title, string cancel, params string[] buttons);
    }
}
