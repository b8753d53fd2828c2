/*
 * Reason enums for geo and timer validation events. Shared member names still belong to separate
 * types.
 */
namespace talraRel {
    public enum GeoValidationEventReason {
        geofence_entered,
        geofence_exited,
        response_started,
        response_done
    }

    public enum TimerValidationEventReason{ 
        geofence_exited,
        response_started,
        response_done,
        away_from_store,
        override_timer
    }
}
