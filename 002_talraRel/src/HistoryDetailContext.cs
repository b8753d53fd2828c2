using System;
using System.Collections.Generic;
using System.Linq;
using talraRel.Helpers;
using Xamarin.Forms;

namespace talraRel {
	/// <summary>
	/// Ontvanger voor <see cref="VisitHistoryModel"/> detail informatie met bijhorende eigenschappen wat betreft views
	/// </summary>
	public class HistoryDetailContext : Model {
		/// <summary>
		/// Delegate met <see cref="HistoryDetailContext"/> argument
		/// </summary>
		public delegate void Delegate(HistoryDetailContext context);
		/// <summary>
		/// Asynchrone delegate met <see cref="HistoryDetailContext"/> argument
		/// </summary>
		public delegate System.Threading.Tasks.Task AsyncDelegate(HistoryDetailContext context);
		/// <summary>
		/// Detail over de toepassing
		/// </summary>
		public HistoryDetailModel detail { get; set; }

		#region Display Properties
		/// <summary>
		/// Is er een actie?
		/// </summary>
		public bool has_action => preferred_action != null;
		/// <summary>
		/// Heeft deze actie knop een actie?
		/// </summary>
		public bool has_selectable_action => has_action && this.preferred_action.is_action_selectable;
		/// <summary>
		/// Lijst met mogelijke acties
		/// </summary>
		private static readonly List<HistoryDetailAction> Actions = new List<HistoryDetailAction>() {
			new ActionContinueResponse(), new ActionRestoreResponse()
		};
		/// <summary>
		/// First action in Actions whose IsActionAvailable accepts the detail, so list order sets
		/// priority: continuing a response wins over restoring it. Null when no detail or no action
		/// applies.
		/// </summary>
		public HistoryDetailAction preferred_action {
			get {
				if (detail == null) return null;
				return Actions.FirstOrDefault(x => x.IsActionAvailable(detail));
			}
		}
		/// <summary>
		/// Titel van de huidige actie
		/// </summary>
		public string action_title => this.preferred_action?.action_title;
		/// <summary>
		/// Subtitel van de huidige actie
		/// </summary>
		public string action_subtitle => this.preferred_action?.action_subtitle;
		/// <summary>
		/// Kleur van de actie
		/// </summary>
		public Color action_color {
			get {
				// Only a selectable action gets the highlight colour; no action and unselectable
				// actions share the placeholder grey.
				if (this.preferred_action != null && this.preferred_action.is_action_selectable)
					return UI.Highlight;
				return UI.PlaceholderGrey;
			}
		}
		/// <summary>
		/// Nuttige tekstuele informatie
		/// </summary>
		public string info_text {
			get {
				if (detail == null) return null;
				// Null when there is no preferred action as well as when detail is missing.
				return preferred_action?.InfoText(detail);
			}
		}

		/// <summary>
		/// Accent text from the preferred action; null under the same conditions as info_text.
		/// </summary>
		public string info_accent_text {
			get {
				if (detail == null) return null;
				return preferred_action?.InfoAccentText(detail);
			}
		}

		/// <summary>
		/// Controller voor het zichtbaarmaken van de informatie subtitel
		/// </summary>
		public bool has_info => false;
		#endregion

		/// <summary>
		/// A saved response is looked up only when checkResponse is true, and allowRestore mirrors
		/// that flag, so without it no restore can be offered.
		/// </summary>
		public HistoryDetailContext(VisitHistoryModel vh, bool checkResponse = false) {
			SurveyModel resp = null;
			if (checkResponse)
				resp = App.Responses?.GetResponse(null, null, null, vh?.result_id);
			this.detail = new HistoryDetailModel {
				visit = vh,
				response = resp,
				allowRestore = checkResponse
			};
		}
	}
}
