/*
 * Holds a success flag and message as the outcome of a work request.
 */
namespace talraRel
{
    public class WorkRequestResult
    {
        public bool success { get; set; }
        public string message { get; set; }
    }
}
