/*
 * Contract for getting a geolocator, plus the two geolocation failure kinds.
 */
using PCLStorage;
using Survey.TransitionLogic;
using Newtonsoft.Json;

namespace talraRel {
    public interface IGeoHelper {
        IGeolocator GetGeolocator();
    }

    public enum GeolocationError {
        PositionUnavailable,
        Unauthorized
    }
}
