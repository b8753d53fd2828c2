/*
 * One answer: its key, value array, multiple flag and product id, all read by AnswerHelpers.
 */
using Survey.Helper;

namespace Survey.TransitionLogic
{
    public interface ITransitionAnswer
    {
        string key { get; set; }

        string[] values { get; set; }

        bool is_multiple { get; set; }

        string product_id { get; set; }
    }
}
