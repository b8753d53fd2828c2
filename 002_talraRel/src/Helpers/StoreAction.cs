/*
 * Base for actions whose context is a CombinedPlaceModel, such as ActionViewStoreJobs.
 */
using Xamarin.Forms;

namespace talraRel.Helpers
{
	public abstract class StoreAction : ContextAction<CombinedPlaceModel>
	{
	}
}
