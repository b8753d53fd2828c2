using System;

namespace talraRel
{
    /// <summary>
    /// A geolocation fix. FallbackTimestamp is set only when the position was restored from the
    /// last stored location rather than read from the device.
    /// </summary>
    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        /// <summary>
        /// Horizontal accuracy in meters.
        /// </summary>
        public double Accuracy { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public DateTimeOffset FallbackTimestamp { get; set; }

        public bool IsMock { get; set; }
    }
}
