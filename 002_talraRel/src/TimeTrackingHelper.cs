/*
 * Measures elapsed milliseconds with a Stopwatch and reports them in two separate ways. When the
 * second constructor gets a callback it starts timing at once, and Dispose stops that running
 * watch and passes the elapsed time to the callback. Start and Stop instead time a page, and Stop
 * sends the page type name and elapsed time to App.GAHelper as an "Appearing" timing. Both paths
 * share the one stopwatch field, so calling Start ends any constructor-started timing by reporting
 * it through Stop.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Time tracking helper.
    /// </summary>
    public class TimeTrackingHelper : IDisposable
    {

        /// <summary>
        /// Null whenever no timing is in progress; Stop and Dispose both clear it, and their null
        /// checks rely on that to skip reporting.
        /// </summary>
        System.Diagnostics.Stopwatch stopwatch;
        public Action<long> timing_action;
        string pageName;

        System.Collections.Generic.Dictionary<string, string> dictionary = null;

        #region IDisposable Support

        bool disposedValue = false;
        /// <summary>
        /// Initializes a new instance of the<see cref="iSurvey.TimeTrackingHelper"/> class.
        /// </summary>
        public TimeTrackingHelper() { }

        /// <summary>
        /// Initializes a new instance of the<see cref="iSurvey.TimeTrackingHelper"/> class.
        /// </summary>
        /// <param name="timingAction">Timing action.</param>
        /// <param name="trackedName">Tracked name.</param>
        public TimeTrackingHelper(Action<long> timingAction, string trackedName = null)
        {
            // With a null callback no stopwatch is created, so Dispose has nothing to report.
            if (timingAction != null)
            {
                timing_action = timingAction;
                stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
            }
        }


        /// <summary>
        /// Start/restart the timer.
        /// </summary>
        public void Start(Page page, System.Collections.Generic.Dictionary<string, string> dictionary = null)
        {
            // Restarting first reports the previous interval under the old page name, before
            // pageName is overwritten below.
            if (stopwatch != null)
            {
                Stop();
            }

            // The page's full type name is the timing label, e.g. a page of type talraRel.HomePage
            // is reported as "talraRel.HomePage".
            pageName = page.GetType().ToString();
            this.dictionary = dictionary;

            stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
        }



        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void Stop()
        {
            if (stopwatch == null) return;

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }

            long elapsedMs = stopwatch.ElapsedMilliseconds;

            App.GAHelper?.TrackTiming(pageName, elapsedMs, "Appearing");


            // Clearing the field turns a second Stop call into a no-op instead of reporting the
            // same interval twice.
            stopwatch = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only a still-running watch is reported; after Stop has cleared the field the
                    // callback is not invoked.
                    if (stopwatch != null && stopwatch.IsRunning)
                    {
                        stopwatch.Stop();

                        if (timing_action != null)
                        {
                            timing_action(stopwatch.ElapsedMilliseconds);
                        }

                    }
                }

                // Both references are dropped even when disposing is false, and disposedValue
                // keeps repeated Dispose calls from firing the callback again.
                stopwatch = null;
                timing_action = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
