/*
 * Base for survey-place actions that show assignment-slot details in the info area. When a slot
 * exists, the plain info text is empty and grey. The accent text, in light black, lists the slot's
 * start date, start time and duration on separate lines, with a reward line added only when a
 * reward string is set.
 */
using System;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public abstract class SurveyPlaceAction : ContextAction<ISurveyPlace>
	{
		protected static readonly TimeSpan STALE_TIME_SPAN = TimeSpan.FromMinutes(5);
		protected static readonly int RESOLVE_POSITION_TIMEOUT_MS = 5000;

		public override Color InfoTextColor(ISurveyPlace context)
		{
			if (context?.assignment_slot != null)
			{
				return UI.PlaceholderGrey;
			}

			return base.InfoTextColor(context);
		}

		public override string InfoText(ISurveyPlace context)
		{
			if (context?.assignment_slot != null)
			{
				return string.Empty;
			}

			return base.InfoText(context);
		}

		public override Color InfoAccentTextColor(ISurveyPlace context)
		{
			if (context?.assignment_slot != null)
			{
				return UI.LightBlack;
			}

			return base.InfoAccentTextColor(context);
		}

		public override string InfoAccentText(ISurveyPlace context)
		{
			if (context?.assignment_slot != null)
			{
				return $"{context.assignment_slot.start_date_string}\n{context.assignment_slot.start_time_string}\n{context.assignment_slot.duration_string}{(string.IsNullOrEmpty(context.assignment_slot.reward_string) ? "" : "\n" + context.assignment_slot.reward_string)}";
			}

			// A parent place without a slot gets a fixed explanation that points the user to the
			// individual time slots.
			if (context?.is_parent == true)
			{
				return "This is a project with predefined visit time slots. Please tap the info for a particular time slot to view specific actions for that assignment/request.";
			}

			return base.InfoAccentText(context);
		}

		/// <summary>
		/// ActionClaim and ActionContinue override this to null.
		/// </summary>
		public virtual Type tab_type => typeof(AssignmentPopupTab);
	}
}
