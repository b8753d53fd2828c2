/*
 * Store-level action that opens a place's detail page when the place has at least one available
 * job, logging a "Place"/"View" event first; it always returns false.
 */
using System.Threading.Tasks;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public class ActionViewStoreJobs : StoreAction
	{
		public ActionViewStoreJobs()
		{
			action = "View Jobs";
		}

		public override bool IsActionAvailable(CombinedPlaceModel place)
		{
			return place.available_jobs > 0 && place.place != null;
		}

		public override async Task<bool> OnActionSelected(CombinedPlaceModel place, ContentPage page)
		{
			string fromWhere = !string.IsNullOrEmpty(page?.GetType().Name) ? page?.GetType().Name : "action_view_stores";

			// When the calling page is the projects page (its name is compared
			// case-insensitively), the active floating menu item replaces the page name as the
			// analytics label, if one is set.
			if (fromWhere?.ToLower() == "projectspage" && !string.IsNullOrEmpty(Settings.ActiveFloatingMenuItem))
			{
				fromWhere = Settings.ActiveFloatingMenuItem;
			}

			App.GAHelper?.TrackEvent("Place", "View", fromWhere, 0, place.ga_dimensions);
			await page.Navigation.PushAsync(new PlaceDetailPage(place.place), App.ShouldAnimate);

			return false;
		}
	}
}
