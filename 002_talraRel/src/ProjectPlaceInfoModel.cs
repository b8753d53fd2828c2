/*
 * Describes a place's opening hours per weekday as JSON data: each day has a closed flag and a
 * list of open/close string pairs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace talraRel
{
    public class BusinessHour
    {
        public int day_of_week { get; set; }
        public bool closed { get; set; }
        public List<OpenHour> hours { get; set; }
    }

    public class OpenHour
    {
        public string open { get; set; }
        public string close { get; set; }
    }
}
