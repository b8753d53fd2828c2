/*
 * A titled action flagged as destructive or not, both settable.
 */
namespace talraRel
{
    public interface ISimpleAction
    {
        string title { get; set; }
        bool is_destructive { get; set; } 
    }
}
