/*
 * Holds a warning message and whether it blocks.
 */
using Newtonsoft.Json;

namespace talraRel
{
    public class WarningNotice
    {
        public string message { get; set; }
        public bool is_blocking { get; set; }
    }
}
