/*
 * Wraps one state string for a user in an object.
 */
namespace talraRel
{
    public class UserStateModel
    {
        public string state { get; set; }
    }
}
