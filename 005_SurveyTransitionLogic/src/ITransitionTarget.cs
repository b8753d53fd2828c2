/*
 * Read-only key paired with the list of transitions currently active for it.
 */
using System.Collections.Generic;
using Survey.Helper;

 
 
 

namespace Survey.TransitionLogic
{
    public interface ITransitionTarget
    {
        string key { get; }
        List<ITransition> active_transitions { get; }
    }
}
