/*
 * Describes a keyed reward that can carry transitions, with display helpers computed from
 * reward_cents. The helpers format the cents as currency and prefix it to the description.
 * Transitions are exposed through the ITransition interface for the transition logic.
 */
using Survey.Helper;
using Survey.TransitionLogic;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace talraRel
{
    public class DynamicRewardModel : Model, IValueTarget, ITransitionTarget
    {
        public string key { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public int reward_cents { get; set; }
        public List<TransitionModel> transitions { get; set; }

        [JsonIgnore]
        public List<ITransition> active_transitions { get { return transitions.AsNotNull().Where(x => x != null).Cast<ITransition>().ToList(); } }

        [JsonIgnore]
        public bool has_description { get { return title.IsValid() || description.IsValid(); } }
        [JsonIgnore]
        public bool has_reward { get { return reward_cents != 0; } }

        [JsonIgnore]
        public string reward_cents_formatted
        {
            get
            {
                // Cents become currency units before formatting with the current culture, e.g. 250
                // becomes 2.50, shown as "$2.50" under en-US.
                return string.Format("{0:C}", has_reward ? reward_cents / 100.0 : 0d);
            }
        }

        [JsonIgnore]
        public string full_description
        {
            get
            {
                // The "amount - " prefix appears only for a nonzero reward: 150 cents and "Bonus"
                // give "$1.50 - Bonus" under en-US, while 0 cents gives just "Bonus".
                var _reward_string = has_reward ? string.Format("{0} - " , reward_cents_formatted) : string.Empty;
                return string.Format("{0}{1}", _reward_string, description);
            }
        }

        public DynamicRewardModel()
        {
        }
    }
}
