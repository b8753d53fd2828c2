/*
 * Carries the filter choices for a project list, with every property starting at a neutral value,
 * and reports whether any of them has been changed from that value.
 */
using System;

namespace talraRel
{
    public class ProjectFilterModel : Model
    {
        public enum SHOW_ONLY
        {
            NONE,
            CLAIMS,
            MESSAGES,
            ROUTES
        }

        public enum VIEW_TYPE
        {
            PROJECT,
            STORE
        }

        public ProjectFilterModel.VIEW_TYPE view { get; set; } = VIEW_TYPE.PROJECT;
        public ProjectFilterModel.SHOW_ONLY show_only { get; set; } = SHOW_ONLY.NONE;
        public bool demo_work { get; set; } = false;
        public bool resets_work { get; set; } = false;
        public bool sellins_work { get; set; } = false;
        public bool exclude_shipping { get; set; } = false;
        public bool exclude_printing { get; set; } = false;
        public bool exclude_sellins { get; set; } = false;
        
        public string zip_code { get; set; }
        public bool show_favorites { get; set; } = false;

        /// <summary>
        /// Compares each property against a freshly built instance, so the initializers above
        /// define what default means; setting view to STORE or demo_work to true makes this return
        /// false. zip_code is tested by emptiness instead, so null and "" both count as default. A
        /// property added to the class counts here only once it is also added to this comparison.
        /// </summary>
        public bool IsDefault()
        {
            ProjectFilterModel defaultModel = new ProjectFilterModel();
            if(
                this.view != defaultModel.view ||
                this.show_only != defaultModel.show_only ||
                this.demo_work != defaultModel.demo_work ||
                this.resets_work != defaultModel.resets_work ||
                this.sellins_work != defaultModel.sellins_work ||
                this.exclude_shipping != defaultModel.exclude_shipping ||
                this.exclude_printing != defaultModel.exclude_printing ||
                this.exclude_sellins != defaultModel.exclude_sellins ||
                !String.IsNullOrEmpty(this.zip_code) ||
                this.show_favorites != defaultModel.show_favorites
                )
            {
                return false;
            }
            return true;
        }
    }
}
