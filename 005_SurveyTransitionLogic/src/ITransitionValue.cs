/*
 * A choice's value and label; AnswerHelpers matches on value and outputs the label.
 */
using Survey.Helper;

 
 
 

namespace Survey.TransitionLogic
{
    public interface ITransitionValue
    {
        string value { get; }
        string label { get; }
    }
}
