/*
 * Works out everything the store cell shows beyond the place itself from one place and a static
 * list of store actions. The preferred action is the first entry whose IsActionAvailable accepts
 * the place, and every getter re-evaluates it on each read. With a null place or no available
 * action, the titles are null, the flags are false and the color is grey.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using talraRel.Helpers;
using Xamarin.Forms;

namespace talraRel
{
    public class StoreContext : Model
    {
        public delegate void Delegate(StoreContext context);
        public delegate Task AsyncDelegate(StoreContext context);

        public CombinedPlaceModel place { get; set; }

        /// <summary>
        /// Order matters here, because preferred_action takes the first available entry.
        /// </summary>
        static readonly List<StoreAction> Actions = new List<StoreAction>
        {
            new ActionViewStoreJobs()
        };

        public bool has_action => preferred_action != null;
        public bool has_selectable_action => has_action && preferred_action.is_action_selectable;

        public StoreAction preferred_action => place == null ? null :
            Actions.FirstOrDefault(x => x.IsActionAvailable(place));

        public List<StoreAction> available_actions => place == null ? new List<StoreAction>() :
            Actions.Where(x => x.IsActionAvailable(place)).ToList();

        public string action_title => preferred_action?.action_title;
        public string action_subtitle => preferred_action?.action_subtitle;

        public Color action_color => preferred_action != null && preferred_action.is_action_selectable ? UI.Highlight : UI.PlaceholderGrey;

        public string info_text => place == null ? null : preferred_action?.InfoText(place);
        public string info_accent_text => place == null ? null : preferred_action?.InfoAccentText(place);

        public bool has_info => false;
    }
}
