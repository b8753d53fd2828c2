/*
 * Tracking contract for screens, events, errors and timings, with overloads that attach custom
 * dimensions or metrics.
 */
namespace talraRel {
    public interface IGAHelper {
        void TrackScreen (string screen_name);
        void TrackEvent (string category, string action, string label = null, long number = 0);
        /// <summary>
        /// A call with only the four leading arguments binds to the earlier overload, because this
        /// one would apply only in its expanded params form.
        /// </summary>
        void TrackEvent (string category, string action, string label, long number = 0, params CustomDimension[] dimensions);
        void TrackEvent (string category, string action, string label, long number, CustomMetric[] metrics);
        void TrackError(string description, bool fatal);
        void TrackTiming (string category, long millis, string name, string label = null);
        void TrackTiming (string category, long millis, string name, string label, params CustomDimension[] extras);
        void IdentifyUser ();
        void SetLaunchMethod(AppLaunchMethod method = AppLaunchMethod.Normal);
        string GetTrackerValue(CustomDimensionType type);
    }

}
