/*
 * A transition target that also exposes a reward as whole cents.
 */
using Survey.Helper;

 
 
 

namespace Survey.TransitionLogic
{
    public interface IValueTarget : ITransitionTarget
    {
        int reward_cents { get; }
    }
}
