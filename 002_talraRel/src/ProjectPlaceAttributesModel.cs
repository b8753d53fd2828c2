/*
 * Holds one key/value attribute of a project place, exposed to the transition logic as an
 * ITransitionAttribute. Key and Value are serialized. The lowercase key and value only mirror
 * them, and an attached choice_attributes marks the attribute as tied to a choice question.
 */
using Xamarin.Forms.Maps;
using Xamarin.Forms.Internals;
using Xamarin.Forms;
using Newtonsoft.Json;
using PCLStorage;
using System.Net.Http;

using Newtonsoft.Json.Linq;

using Survey.TransitionLogic;
using Survey.Helper;

namespace talraRel
{
    public class ProjectPlaceAttributesModel : ITransitionAttribute
    {
        public string Key { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Ignored by JSON, so the pair is written only once, under Key and Value.
        /// </summary>
        [JsonIgnore]
        public string key { get { return Key; } }

        [JsonIgnore]
        public string value { get { return Value; } }

        public ChoiceAttributesModel choice_attributes { get; set; }

        [JsonIgnore]
        public bool is_choice_attribute { get { return this.choice_attributes != null; } }

        public class ChoiceAttributesModel
        {
            public string choice_question_id { get; set; }

            /// <summary>
            /// nullable
            /// </summary>
            public string choice_value { get; set; }
        }
    }
}
