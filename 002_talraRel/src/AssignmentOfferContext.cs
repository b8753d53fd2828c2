/*
 * Supplies the action list for offered assignments; the base class reads it in this order.
 */
namespace talraRel
{
	public class AssignmentOfferContext: SimpleAssignmentContext
	{
        protected override System.Collections.Generic.List<AssignmentAction> Actions => new System.Collections.Generic.List<AssignmentAction> {
			new ActionAcceptOffer(),
			new ActionViewAssignmentProject(),
			new ActionEmptyAssignment(),
		};
    }
}
