/*
 * Works out, for one survey, which entries of a fixed, ordered action list apply, and supplies the
 * text, color and flags that other code reads. Each action property asks every action whether it
 * is available for the current survey, so list order decides the preferred one. Nothing is cached:
 * every read recomputes from survey.
 */
using talraRel.Helpers;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace talraRel
{
	public class HomeContext : Model
	{
		public delegate Task AsyncDelegate( HomeContext context );
		public delegate void Delegate( HomeContext context );

		/// <summary>
		/// Order matters: preferred_action takes the first available entry, so reordering changes
		/// which action wins for every instance sharing this static list.
		/// </summary>
		static readonly List<SurveyAction> Actions = new List<SurveyAction>() {
			new ActionViewRecommended(),
			new ActionViewRequested(),
			new ActionViewPlaces(),
			new ActionViewStores(),
			new ActionViewMessage(),
			new Helpers.SurveyActions.ActionContinueSurvey(),
			new ActionViewSurvey(),
			new ActionArchiveSurvey(),
		};

		public SurveyModel survey { get; set; }
		public bool has_action { get { return preferred_action != null; } }
		public bool has_selectable_action { get { return has_action && preferred_action.is_action_selectable; } }
		/// <summary>
		/// Null when survey is null or no action is available, which makes has_action false and
		/// action_title and action_subtitle null.
		/// </summary>
		public SurveyAction preferred_action => survey == null ? null : Actions.FirstOrDefault( x => x.IsActionAvailable( survey ) );
		/// <summary>
		/// Independent of preferred_action: yields the ActionViewStores entry only when it is
		/// available, otherwise null.
		/// </summary>
		public SurveyAction info_action => survey == null ? null : Actions.FirstOrDefault( x => x.IsActionAvailable( survey ) && x is ActionViewStores );
		public List<SurveyAction> available_actions => survey == null ? new List<SurveyAction>() : Actions.Where( x => x.IsActionAvailable( survey ) ).ToList();
		public string action_title => preferred_action?.action_title;
		public string action_subtitle => preferred_action?.action_subtitle;
		/// <summary>
		/// Grey both when there is no action and when the preferred one is not selectable.
		/// </summary>
		public Color action_color => preferred_action != null && preferred_action.is_action_selectable ? UI.Highlight : UI.PlaceholderGrey;
		public string info_text => survey == null ? null : preferred_action?.InfoText( survey );
		public string info_accent_text => survey == null ? null : preferred_action?.InfoAccentText( survey );
		/// <summary>
		/// Checks only survey fields, never an action, so it can be true while info_text is null.
		/// </summary>
		public bool has_info => survey != null ? ( survey.subtitleA.IsValid() || survey.subtitleB.IsValid() || survey.shipment_required ) : false;
	}
}
