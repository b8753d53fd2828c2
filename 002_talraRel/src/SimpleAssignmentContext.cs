/*
 * Turns an assignment into display state by choosing one action from an ordered list, and shows a
 * menu of every selectable, available action. Subclasses override Actions to change that list.
 * Each derived property recomputes preferred_action, which rebuilds the list on every read. The
 * assignment must be set first, or the properties fall back to null, black or grey.
 */
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace talraRel
{
	public class SimpleAssignmentContext
	{
		public delegate Task AsyncDelegate(SimpleAssignmentContext assignmentContext);

		public delegate Task AsyncDelegate<T>(T assignmentContext)
			where T : SimpleAssignmentContext;

		/// <summary>
		/// A fresh list is built on each access, so the actions keep no state between calls.
		/// </summary>
		protected virtual List<AssignmentAction> Actions => new List<AssignmentAction>
		{
			new ActionConfirmedAssignment(),
			new ActionConfirmAssignment(),
			new ActionContactMeAssignment(),
			new ActionExtendDeadlineAssignment(),
			new ActionExtendDeadlineAssignmentDisabled(),
			new ActionRemoveAssignment(),
		};

		public AssignmentModel assignment { get; set; }

		public bool has_action => preferred_action != null;

		public bool has_selectable_action => has_action && preferred_action.is_action_selectable;

		/// <summary>
		/// Order decides the result: this is the first entry that is both preferrable and available
		/// for the assignment, or null if there is none.
		/// </summary>
		public AssignmentAction preferred_action => assignment != null ? Actions.FirstOrDefault(x => x.is_action_preferrable && x.IsActionAvailable(assignment)) : null;

		public string action_title => preferred_action?.action_title;

		public Color action_color => UI.Highlight;

		public Color info_text_color => assignment != null && preferred_action != null ? preferred_action.InfoTextColor(assignment) : UI.Black;

		public string info_text => assignment != null ? preferred_action?.InfoText(assignment) : null;

		public Color info_accent_text_color => assignment != null && preferred_action != null ? preferred_action.InfoAccentTextColor(assignment) : UI.PlaceholderGrey;

		public string info_accent_text => assignment != null ? preferred_action?.InfoAccentText(assignment) : null;

		public bool has_info => Utilities.IsValid(info_accent_text) || Utilities.IsValid(info_text);

		public async Task<AssignmentAction> DisplayContextMenu(string title, Page page)
        {
            if(page == null || assignment == null || !Actions.HasItems())
            {
				return null;
            }
			// Only actions that are selectable and available reach the menu, and their action
			// strings become the button labels.
			List<AssignmentAction> options = Actions.Where(x => x.is_action_selectable && x.IsActionAvailable(assignment)).ToList();
			string[] buttons = options.Select(x => x.action).ToArray();
            if (!buttons.HasItems())
            {
				return null;
            }

			string selection = await page.DisplayActionSheet(title, "Cancel", null, buttons);
			// The chosen label is matched back by its text. With duplicate labels the first one
			// wins, and no match gives null.
			return options.FirstOrDefault(x => x.action == selection);
		}
	}
}
