/*
 * Key/value pair that ReplaceAttributes swaps in wherever the bracketed key appears.
 */
using Survey.Helper;

namespace Survey.TransitionLogic
{
    public interface ITransitionAttribute
    {
        string key { get; }
        string value { get; }
    }
}
