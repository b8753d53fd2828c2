/*
 * Wraps a single error message string in an object with one message property.
 */
namespace talraRel
{
    public class SimpleErrorMessage
    {
        public string message { get; set; }

    }
}
