/*
 * Holds one date with a separate availability status for morning, noon and night, each starting as
 * unknown because it is the enum's first member.
 */
using System;

namespace talraRel
{
    public class DailyAvailabilityModel : Model
    {
        public DateTime date { get; set; }
        public AvailabilityStatus morning_availability { get; set; }
        public AvailabilityStatus noon_availability { get; set; }
        public AvailabilityStatus night_availability { get; set; }

        public enum AvailabilityStatus
        {
            unknown,
            available,
            not_available,
        }
    }
}
