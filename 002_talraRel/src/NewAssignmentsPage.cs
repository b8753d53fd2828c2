/*
 * Sets up the shared confirmation page as a read-only list of newly assigned work. Both buttons
 * are hidden and disabled, and the titles and message are fixed. The assignments for the given
 * batch id are fetched from the API.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
	public class NewAssignmentsPage : ConfirmationPage<NewAssignmentsContext>
	{
		/// <summary>
		/// A new hidden button is returned on each read.
		/// </summary>
		protected override CustomButton alternateButton
		{
			get
			{
				return new CustomButton { IsVisible = false };
			}
		}

		protected override CustomButton confirmButton
		{
			get
			{
				return new CustomButton { IsVisible = false };
			}
		}

		protected override string confirmText
		{
			get
			{
				return "";
			}
		}

		protected override string dividerTitle
		{
			get
			{
				// The count is shown only when there are contexts; for example, three contexts
				// give "ASSIGNMENTS (3)".
				if (!assignmentContexts.HasItems())
					return "ASSIGNMENTS";

				return $"ASSIGNMENTS ({assignmentContexts.Count})";
			}
		}

		protected override Xamarin.Forms.FormattedString headerMessage
		{
			get
			{
				// The string becomes a FormattedString through implicit conversion.
				return "The following assignments have recently been assigned to you!";
			}
		}

		protected override string headerTitle
		{
			get
			{
				return "New Assignments";
			}
		}

		protected override bool isAlternateEnabled
		{
			get
			{
				return false;
			}
		}

		protected override bool isConfirmEnabled
		{
			get
			{
				return false;
			}
		}

		protected override bool isConfirmVisible
		{
			get
			{
				return false;
			}
		}

		protected override string pageTitle
		{
			get
			{
				return "New Assignments";
			}
		}

		public NewAssignmentsPage(string batch_id)
			: base(batch_id)
		{
		}

		protected async override Task<List<AssignmentModel>> GetAssignments(string batchId)
		{
			return await App.Api.GetNewAssignments(batchId);
		}
	}
}
