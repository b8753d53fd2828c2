/*
 * Supplies a key and value/label choices; AnswerHelpers matches answer keys and values against
 * them to emit labels.
 */
using Survey.TransitionLogic;
using System.Collections.Generic;
using Survey.Helper;
 
 
 

namespace Survey.TransitionLogic
{
    public interface IShimTarget
    {
        string key { get; }
        string description { get; }
        List<ITransitionValue> answer_choices { get; }
    }
}
