/*
 * Describes one titled action for an offer batch through two delegates, one deciding whether it
 * applies to an offer and one running it on a page.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace talraRel
{
    public class OfferBatchAction : ISimpleAction
    {
        public delegate bool IsAvailableDelegate(AssignmentOfferBatchModel offer);
        public delegate Task OnSelectedDelegate(CustomPage page, AssignmentOfferBatchModel offer);

        public IsAvailableDelegate isAvailable { get; set; }
        public OnSelectedDelegate onSelected { get; set; }

        public string title { get; set; }

        public bool is_destructive { get; set; }
    }
}
