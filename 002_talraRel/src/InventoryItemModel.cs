using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Survey.Helper;
using Survey.TransitionLogic;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// One product of a store inventory and the answers given for it. Its answers carry the item's
    /// _id as product_id.
    /// </summary>
    public class InventoryItemModel : Model, IFilterTarget, IInventoryFilterItem
    {
        public string _id { get; set; }
        public string store_identifier { get; set; }
        public int store_number { get; set; }
        public string brand { get; set; }
        public string product { get; set; }
        public string category { get; set; }
        public string barcode { get; set; }

        public List<string> example_image_urls { get; set; }
        public string example_image_url { get; set; }

        public int? facings { get; set; }
        public int? filled { get; set; }
        public int? needed { get; set; }
        public int? inv_count { get; set; }
        public int capacity { get; set; }
        public double? list_price { get; set; }
        public bool? presence { get; set; }

        public AnswerModel[] answers { get; set; }
        public DateTime last_answered_at { get; set; }

        /// <summary>
        /// Keys of the sections whose filters show this item.
        /// </summary>
        public List<string> shown_in_sections { get; set; }

        public bool is_user_added_item { get; set; }
        public bool is_deleted { get; set; }

        [JsonIgnore]
        public string product_id => _id;

        /// <summary>
        /// The section whose page lists the item; set by that page.
        /// </summary>
        [JsonIgnore]
        public SectionModel section { get; set; }

        [JsonIgnore]
        public string cleaned_example_image_url => example_image_url?.Trim();

        [JsonIgnore]
        public string barcode_label_text => barcode ?? string.Empty;

        /// <summary>
        /// Black until the item has a non-empty answer to a visible question of its section (or to
        /// any question when no section is set).
        /// </summary>
        [JsonIgnore]
        public Color color => is_answered ? UI.Highlight : Color.Black;

        private bool is_answered => answers.AsNotNull().Any(a => a != null
            && (!string.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems())
            && (section == null || section.visible_questions.AsNotNull().Any(q => q._id == a.question_id)));
    }
}
