/*
 * Exposes a transition's rule, destination and compiled logic, all read-only.
 */
using Survey.Helper;

 
 
 

namespace Survey.TransitionLogic
{
    public interface ITransition
    {
        string rule { get; }
        string destination { get; }
        string compiled_logic { get; }
    }
}
