/*
 * Supplies the action list for new assignments, which the base class scans in order for the first
 * preferable, available action.
 */
namespace talraRel
{
	public class NewAssignmentsContext: SimpleAssignmentContext
	{
		protected override System.Collections.Generic.List<AssignmentAction> Actions => new System.Collections.Generic.List<AssignmentAction> {
			new ActionStartAssignmentDisabledUpcoming(),
			new ActionStartAssignmentDisabledNotAssigned(),
            new ActionStartAssignmentDisabledNotInRadius(),
			new ActionStartAssignmentDisabledPreviousResponse(),
			new ActionContinueAssignment(),
			new ActionStartAssignment(),
			new ActionExtendDeadlineAssignment(),
			new ActionExtendDeadlineAssignmentDisabled(),
			new ActionAssignmentDrivingDirections(),
			new ActionRemoveAssignment(),
			new ActionEmptyAssignment(),
		};
    }
}
