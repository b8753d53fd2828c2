/*
 * Supplies the action list for at-risk assignments; the base class returns the first preferable,
 * available entry, so list order sets priority.
 */
namespace talraRel
{
	public class AtRiskAssignmentContext: SimpleAssignmentContext
	{
		protected override System.Collections.Generic.List<AssignmentAction> Actions => new System.Collections.Generic.List<AssignmentAction> {
			new ActionAtRiskConfirmedAssignment(),
			new ActionAtRiskConfirmAssignment(),
			new ActionExtendDeadlineAssignment(),
			new ActionExtendDeadlineAssignmentDisabled(),
			new ActionRemoveAssignment(),
		};
    }
}
