/*
 * Wraps a SurveyPlace as a bindable view model that decides which action a survey place offers and
 * derives display text, colors and slot-footer state from it. Two static, lazily built lists of
 * action objects are shared by every instance, and their order sets priority: the first action
 * whose IsActionAvailable accepts the place becomes the preferred action, and title, subtitle,
 * colors and info text are read from it. Properties are computed on each read rather than stored,
 * so callers must invoke NotifyDataChange after the place's data changes for bound views to
 * refresh. Slot expansion is the only setter, and it raises its own change notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Plugin.Connectivity;
using System.Threading.Tasks;
using talraRel.Helpers;
using talraRel.Helpers.SurveyPlaceActions;
using Survey.Helper;

namespace talraRel
{
	public class SurveyPlaceContext : BindableObject
	{
		/// <summary>
		/// Built once and shared by all instances. The list order is the priority order that
		/// preferred_action searches, and enabled variants sit ahead of their disabled
		/// counterparts, such as ActionStart before ActionStartDisabledTimeWindow.
		/// </summary>
		static List<SurveyPlaceAction> _actions;
		public virtual List<SurveyPlaceAction> Actions
		{
			get
			{
				var aux = _actions;
				if (aux == null)
				{
					aux = new List<SurveyPlaceAction>();

					aux.Add(new ActionUpload());
					aux.Add(new ActionContinue());
					aux.Add(new ActionContinueDisabledUpload());
					aux.Add(new ActionStart());
					aux.Add(new ActionStartShipping());
					aux.Add(new ActionStartShippingClient());
					aux.Add(new ActionStartShippingHold());
					aux.Add(new ActionStartDisabledTimeWindow());
					aux.Add(new ActionStartDisabledUpcoming());
					aux.Add(new ActionRequest());
					aux.Add(new ActionRequestWaitList());
					aux.Add(new ActionClaim());
					aux.Add(new ActionSpecialRequest());
					aux.Add(new ActionRequestDisabledPending());
					aux.Add(new ActionRequestDisabledInLine());
					aux.Add(new ActionRequestDisabledTooEarly());
				}
				_actions = aux;
				return aux;
			}
		}

		/// <summary>
		/// Same lazy static cache for delete-style actions. destructive_action returns the first
		/// available one, so ActionDelete outranks the reservation, claim and request variants.
		/// </summary>
		static List<SurveyPlaceAction> _destructiveActions;
		public virtual List<SurveyPlaceAction> DestructiveActions
		{
			get
			{
				var aux = _destructiveActions;
				if (aux == null)
				{
					aux = new List<SurveyPlaceAction>();

					aux.Add(new ActionDelete());
					aux.Add(new ActionDeleteReservation());
					aux.Add(new ActionDeleteClaim());
					aux.Add(new ActionDeleteRequest());
				}
				_destructiveActions = aux;
				return aux;
			}
		}

		public SurveyPlace survey_place { get; set; }

		public bool has_action
		{
			get
			{
				return preferred_action != null;
			}
		}

		public bool has_selectable_action
		{
			get
			{
				return has_action && preferred_action.is_action_selectable;
			}
		}

		/// <summary>
		/// Null when the place is missing or invalid, or when no destructive action applies.
		/// </summary>
		public SurveyPlaceAction destructive_action
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid())
				{
					return null;
				}

				return DestructiveActions.FirstOrDefault(x => x.IsActionAvailable(survey_place));
			}
		}

		public bool has_assignment_slots
		{
			get
			{
				return survey_place != null && survey_place.survey != null && survey_place.survey.has_assignment_slots;
			}
		}

		public bool should_show_visit_time_constraints
		{
			get
			{
				return survey_place != null
					&& survey_place.survey != null
					&& !string.IsNullOrEmpty(survey_place.survey.today_allowed_visit_times_string)
					&& survey_place.place != null
					&& survey_place.place.is_enabled
					&& survey_place.place.is_assigned;
			}
		}

		/// <summary>
		/// Scans Actions in order and returns the first available one, which may be a
		/// non-selectable disabled variant; has_selectable_action checks is_action_selectable
		/// separately for that reason. It is re-evaluated on every read.
		/// </summary>
		public SurveyPlaceAction preferred_action
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid())
				{
					return null;
				}

				var actions = Actions.FirstOrDefault(x => x.IsActionAvailable(survey_place));
				return actions;
			}
		}

		/// <summary>
		/// Builds a fresh list on every read with only the selectable, available actions, in
		/// priority order. It is empty, not null, for a missing or invalid place.
		/// </summary>
		public List<SurveyPlaceAction> actions
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid())
				{
					return new List<SurveyPlaceAction>();
				}

				return Actions.Where(x => x.is_action_selectable && x.IsActionAvailable(survey_place)).ToList();
			}
		}

		/// <summary>
		/// Because actions returns a new list, removing from it leaves the cache untouched. If the
		/// preferred action is a disabled variant, it is not in the list, Remove does nothing, and
		/// every selectable action is returned.
		/// </summary>
		public List<SurveyPlaceAction> other_actions
		{
			get
			{
				var others = actions;
				if (preferred_action != null)
				{
					others.Remove(preferred_action);
				}
				return others;
			}
		}

		public string action_title
		{
			get
			{
				return preferred_action?.action_title;
			}
		}

		public string action_subtitle
		{
			get
			{
				return preferred_action?.action_subtitle;
			}
		}

		public Color action_color
		{
			get
			{
				if (preferred_action != null && preferred_action.is_action_selectable)
				{
					return UI.Highlight;
				}

				return UI.PlaceholderGrey;
			}
		}

		/// <summary>
		/// Black when no action applies, whereas info_accent_text_color falls back to grey.
		/// </summary>
		public Color info_text_color
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid() || preferred_action == null)
				{
					return UI.Black;
				}

				return preferred_action.InfoTextColor(survey_place);
			}
		}

		public string info_text
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid())
				{
					return (string)null;
				}

				return preferred_action?.InfoText(survey_place);
			}
		}

		public Color info_accent_text_color
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid() || preferred_action == null)
				{
					return UI.PlaceholderGrey;
				}

				return preferred_action.InfoAccentTextColor(survey_place);
			}
		}
		public string info_accent_text
		{
			get
			{
				if (survey_place == null || !survey_place.IsValid())
				{
					return (string)null;
				}

				return preferred_action?.InfoAccentText(survey_place);
			}
		}

		/// <summary>
		/// True when either piece of info text passes Utilities.IsValid; both come from the
		/// preferred action.
		/// </summary>
		public bool has_info
		{
			get
			{
				return Utilities.IsValid(info_accent_text) || Utilities.IsValid(info_text);
			}
		}

		/// <summary>
		/// Never shown on iOS. Elsewhere it appears only for surveys with assignment slots and more
		/// than AssignmentSlotsBeforeCollapse of them: 5 slots give a footer, but 3 do not.
		/// </summary>
		public bool has_footer
		{
			get
			{
				if (App.IsIos)
				{
					return false;
				}
				else
				{
					if (survey_place?.survey != null && survey_place.survey.has_assignment_slots)
					{
						return assignment_slot_count > AssignmentSlotsBeforeCollapse;
					}

					return false;
				}
			}
		}

		public const int AssignmentSlotsBeforeCollapse = 3;

		public bool is_slots_expanded
		{
			get
			{
				return survey_place?.place != null && survey_place.place.is_slots_expanded;
			}
			// Stores the flag on the place, so other contexts wrapping the same place object see
			// it. With no place, the value is dropped but the notifications still fire.
			// footer_title and footer_image_source derive from this flag, so they are raised too.
			set
			{
				if (survey_place?.place != null)
				{
					survey_place.place.is_slots_expanded = value;
				}

				OnPropertyChanged("is_slots_expanded");
				OnPropertyChanged("footer_title");
				OnPropertyChanged("footer_image_source");
			}
		}

		public string footer_title
		{
			get
			{
				if (!has_footer)
				{
					return string.Empty;
				}

				if (is_slots_expanded)
				{
					return $"Show Less";
				}
				else
				{
					// Shows the count of hidden slots: with 5 slots the title reads "Show More
					// (2)".
					return $"Show More ({assignment_slot_count - AssignmentSlotsBeforeCollapse})";
				}
			}
		}

		public string footer_image_source
		{
			get
			{
				if (is_slots_expanded)
				{
					return "collapse.png";
				}
				else
				{
					return "expand.png";
				}
			}
		}

		/// <summary>
		/// Optional filter that applies only to the place's assignment_slots list, not to a single
		/// assignment_slot.
		/// </summary>
		public Func<AssignmentSlotModel, bool> slotPredicate;
		public List<AssignmentSlotModel> assignment_slots
		{
			get
			{
				// A single assignment_slot takes precedence over the list and is returned alone,
				// without the predicate.
				if (survey_place?.place?.assignment_slot != null)
				{
					return new List<AssignmentSlotModel> { survey_place?.place?.assignment_slot };
				}
				else if (survey_place?.place?.assignment_slots != null)
				{
					if (slotPredicate != null)
					{
						return survey_place.place.assignment_slots.Where(x => slotPredicate(x)).ToList();
					}
					else
					{
						return survey_place.place.assignment_slots.ToList();
					}
				}
				return new List<AssignmentSlotModel>();
			}
		}

		/// <summary>
		/// Recomputes assignment_slots on each read, so the lookup and predicate run again for
		/// every footer check.
		/// </summary>
		int assignment_slot_count
		{
			get
			{
				return assignment_slots.Count;
			}
		}
		
		public SurveyModel survey
		{
			get
			{
				return survey_place?.survey;
			}
		}

		public PlaceModel place
		{
			get
			{
				return survey_place?.place;
			}
		}

		public bool has_visit_number
		{
			get
			{
				return visit_number != null;
			}
		}

		public int? visit_number
		{
			get
			{
				return place?.visit_number;
			}
		}

		public bool show_recurring_message
		{
			get
			{
				return has_visit_number && survey != null && survey.is_recurring;
			}
		}

		public bool show_shipment_required
		{
			get
			{
				if (survey == null || place == null)
				{
					return false;
				}

				if (survey.shipment_required)
				{
					// With ship_first_visit_only, only visit numbers of 1 or lower qualify. A null
					// visit_number makes the lifted comparison false.
					if (survey.ship_first_visit_only)
					{
						return place.visit_number <= 1;
					}

					return true;
				}

				return false;
			}

		}

		public string shipment_required_string
		{
			get
			{
				if (show_shipment_required)
				{
					if (survey.shipment_client)
					{
						// Looks for a shipment whose place_id matches this place's _id and that is
						// flagged should_hold_at_location.
						if (survey.shipments.AsNotNull().Any(x => x.should_hold_at_location && x.place_id == place._id))
						{
							return "Shipment to Holding Location";
						}
						else
						{
							return "Shipment to Store / Holding Location";
						}
					}
					else
					{
						return "Shipment Required";
					}
				}

				return null;
			}
		}

		public string place_message
		{
			get
			{
				// A survey-wide place_message takes precedence; otherwise the message comes from
				// the place's assignment.
				if (!string.IsNullOrEmpty(survey_place?.survey?.place_message))
				{
					return survey_place.survey.place_message;
				}

				if (survey_place?.place != null)
				{
					return survey_place.place.assignment_non_null.recurring_message;
				}

				return string.Empty;
			}
		}

		public SurveyPlaceContext(SurveyPlace surveyPlace)
		{
			survey_place = surveyPlace;
		}

		/// <summary>
		/// Raises change events only for the action-derived properties. Slot and footer properties
		/// are not included and depend on the is_slots_expanded setter instead.
		/// </summary>
		public void NotifyDataChange()
		{
			OnPropertyChanged("preferred_action");

			OnPropertyChanged("has_action");
			OnPropertyChanged("has_selectable_action");
			OnPropertyChanged("action_title");
			OnPropertyChanged("action_subtitle");
			OnPropertyChanged("action_color");
			OnPropertyChanged("info_text_color");
			OnPropertyChanged("info_text");
			OnPropertyChanged("info_accent_text_color");
			OnPropertyChanged("info_accent_text");
			OnPropertyChanged("has_info");

			OnPropertyChanged("destructive_action");

			OnPropertyChanged("actions");
			OnPropertyChanged("other_actions");
		}

		/// <summary>
		/// Callback signatures that receive the context, in async and synchronous forms.
		/// </summary>
		public delegate Task AsyncDelegate(SurveyPlaceContext context);

		public delegate void Delegate(SurveyPlaceContext context);
	}
}
