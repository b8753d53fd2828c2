/*
 * Holds a transition's rule, destination and compiled logic, exposed through ITransition.
 */
using Survey.TransitionLogic;

namespace talraRel
{
	public class TransitionModel : ITransition
	{
		public string rule { get; set; }
		public string destination { get; set; }
		public string compiled_logic { get; set; }
	}
}
