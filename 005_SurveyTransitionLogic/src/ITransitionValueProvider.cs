/*
 * Read-only key plus the list of value/label choices it provides.
 */
using System.Collections.Generic;
using Survey.Helper;

 
 
 

namespace Survey.TransitionLogic
{
    public interface ITransitionValueProvider
    {
        string key { get; }
        List<ITransitionValue> transition_choices { get; }
    }
}
