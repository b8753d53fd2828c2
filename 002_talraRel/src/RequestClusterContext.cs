/*
 * Supplies the action list for request clusters, plus a status label for the assignment.
 */
using Survey.Helper;
namespace talraRel
{
	public class RequestClusterContext : SimpleAssignmentContext
	{
		protected override System.Collections.Generic.List<AssignmentAction> Actions => new System.Collections.Generic.List<AssignmentAction> {
			new ActionRequestAssignment(),
			new ActionClaimAssignment(),
			new ActionViewAssignmentProject(),
			new ActionEmptyAssignment(),
		};

		/// <summary>
		/// Gives an empty string when status is null or empty, otherwise the prefix followed by the
		/// ToProper form.
		/// </summary>
		public string assignment_status_string => !string.IsNullOrEmpty(assignment?.status) ? "Status: " + assignment?.status?.ToProper() : "";
	}
}
