/*
 * Abstraction over the device's location service. It gives one-shot reads through
 * GetPositionAsync, or continuous updates delivered by PositionChanged and PositionError between
 * StartListening and StopListening.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace talraRel
{
    /// <summary>
    /// Device location source; GetPositionAsync completes with null when no fix arrives in time.
    /// </summary>
    public interface IGeolocator
    {
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler<PositionErrorEventArgs> PositionError;

        double DesiredAccuracy { get; set; }
        bool IsListening { get; }
        bool SupportsHeading { get; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }

        /// <summary>
        /// The overloads bound a read by a timeout, a cancellation token or both, optionally also
        /// asking for heading.
        /// </summary>
        Task<Position> GetPositionAsync(int timeout);
        Task<Position> GetPositionAsync(int timeout, bool includeHeading);
        Task<Position> GetPositionAsync(CancellationToken cancelToken);
        Task<Position> GetPositionAsync(CancellationToken cancelToken, bool includeHeading);
        Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken);
        Task<Position> GetPositionAsync(int timeout, CancellationToken cancelToken, bool includeHeading);

        void StartListening(uint minTime, double minDistance);
        void StartListening(uint minTime, double minDistance, bool includeHeading);
        void StopListening();
    }
}
