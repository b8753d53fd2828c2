/*
 * Sends analytics hits for errors, events, screen views and timings through a tracker that is
 * created lazily. Each hit is stamped with default custom metrics for the current user. Every
 * public method first calls PrepareTracker, which builds the tracker once from the set context or
 * MainActivity.CONTEXT. If no context exists, the tracker stays null and hits are dropped through
 * the null-conditional calls. Values set on the tracker, such as the user id and launch method,
 * stay on it and go out with later hits. The extension class adds the default metrics plus any
 * extra metrics to a builder.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Android.Gms.Analytics;
using static Android.Gms.Analytics.HitBuilders;
using Android.Provider;
using Android.Runtime;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.GAHelper_Android))]
namespace talraRel.Android
{
    public class GAHelper_Android : IGAHelper
    {
        /// <summary>
        /// Property id passed to NewTracker when the tracker is created.
        /// </summary>
        public static readonly string TrackingId = "UA-00000000-0";

        /// <summary>
        /// Intent extra key that ProcessLaunchMethod reads to learn how the app was started.
        /// </summary>
        public const string DATA_LAUNCH_METHOD = "dataLaunchMethod";

        /// <summary>
        /// Optional. When it is null, GetContext falls back to MainActivity.CONTEXT.
        /// </summary>
        public Context context;

        /// <summary>
        /// Created once by PrepareTracker and reused after that. It stays null until a context is
        /// available.
        /// </summary>
        private Tracker tracker;

        public void TrackError(string description, bool fatal)
        {
            this.PrepareTracker();
            this.tracker?.Send(new ExceptionBuilder()
                .SetFatal(fatal)
                .SetDescription(description)
                .SetDefaultMetrics()
                .Build());
        }

        public void TrackEvent(string category, string action, string label, long number)
        {
            this.PrepareTracker();
            this.tracker?.Send(new EventBuilder()
                .SetCategory(category)
                .SetAction(action)
                .SetLabel(label)
                .SetValue(number)
                .SetDefaultMetrics()
                .Build());
        }

        /// <summary>
        /// Each extra becomes a custom dimension keyed by its index, added after the default
        /// metrics.
        /// </summary>
        public void TrackEvent(string category, string action, string label, long number, params CustomDimension[] extras)
        {
            this.PrepareTracker();
            HitBuilder builder = new EventBuilder()
                .SetCategory(category)
                .SetAction(action)
                .SetLabel(label)
                .SetValue(number)
                .SetDefaultMetrics();
            foreach (CustomDimension param in extras)
            {
                builder = builder.SetCustomDimension(param.index, param.value);
            }
            this.tracker?.Send(builder.Build());
        }

        /// <summary>
        /// Unlike the overload above, the extra metrics go through SetDefaultMetrics, so they are
        /// added next to the user's default metrics.
        /// </summary>
        public void TrackEvent(string category, string action, string label, long number, CustomMetric[] metrics)
        {
            this.PrepareTracker();
            this.tracker?.Send(new EventBuilder()
                .SetCategory(category)
                .SetAction(action)
                .SetLabel(label)
                .SetValue(number)
                .SetDefaultMetrics(metrics)
                .Build());
        }

        public void TrackScreen(string screen_name)
        {
            this.PrepareTracker();
            // The screen name is set on the tracker itself, so it also goes with later hits from
            // this tracker until it is changed.
            this.tracker?.SetScreenName(screen_name);
            this.tracker?.Send(new ScreenViewBuilder()
                .SetDefaultMetrics()
                .Build());
        }

        public void TrackTiming(string category, long millis, string name, string label)
        {
            this.PrepareTracker();
            if (this.tracker != null)
            {
                // TimingBuilder takes category, variable name, then value, which is a different
                // argument order from this method's signature.
                HitBuilder builder = new TimingBuilder(category, name, millis)?.SetLabel(label)?.SetDefaultMetrics();
                IDictionary<string, string> parameters = builder?.Build();
                if (parameters != null)
                {
                    this.tracker.Send(parameters);
                }
            }
        }

        public void TrackTiming(string category, long millis, string name, string label, params CustomDimension[] extras)
        {
            this.PrepareTracker();
            if (this.tracker != null)
            {
                HitBuilder builder = new TimingBuilder(category, name, millis)?.SetLabel(label)?.SetDefaultMetrics();
                if (builder != null)
                {
                    // A null extras array and null entries are skipped, and the timing hit is
                    // still sent without them.
                    if (extras != null)
                    {
                        foreach (CustomDimension extra in extras)
                        {
                            if (extra != null)
                            {
                                builder = builder.SetCustomDimension(extra.index, extra.value);
                            }
                        }
                    }
                    this.tracker.Send(builder.Build());
                }
            }
        }

        public void IdentifyUser()
        {
            this.PrepareTracker();
            // The id is set only when a user with a valid id exists. Otherwise the tracker keeps
            // whatever it held before.
            if (App.User != null && Utilities.IsValid(App.User._id))
            {
                // &uid sets the analytics user id, and &cd9 copies the same id into custom
                // dimension 9. Both stay on the tracker for later hits.
                this.tracker?.Set("&uid", App.User._id);
                this.tracker?.Set("&cd9", App.User._id);
            }
        }

        private void PrepareTracker()
        {
            if (this.tracker == null && this.GetContext() != null)
            {
                GoogleAnalytics analytics = GoogleAnalytics.GetInstance(this.GetContext());
                if (analytics != null)
                {
                    // The opt-out setting is read only when the tracker is first created, so a
                    // later change to it is not applied by this method.
                    analytics.AppOptOut = talraRel.Helpers.Settings.OptedOutOfGA;
                    this.tracker = analytics.NewTracker(TrackingId);
                    // Automatic exception reporting is turned off. Errors are sent through
                    // TrackError instead.
                    this.tracker?.EnableExceptionReporting(false);
                }
            }
        }

        private Context GetContext()
        {
            return this.context != null ? this.context : MainActivity.CONTEXT;
        }

        public void SetLaunchMethod(AppLaunchMethod method = AppLaunchMethod.Normal)
        {
            this.PrepareTracker();
            // The enum name goes into custom dimension 6; for example, AppLaunchMethod.Normal is
            // stored as "Normal".
            this.tracker?.Set("&cd6", method.ToString("G"));
        }

        public string GetTrackerValue(CustomDimensionType type)
        {
            this.PrepareTracker();
            // A dimension with an empty value is built only to get the index mapped from the type.
            // That index names the key that is read back; for example, index 6 reads &cd6.
            CustomDimension param = new CustomDimension(type, "");
            return this.tracker?.Get($"&cd{param.index}");
        }

        public static AppLaunchMethod ProcessLaunchMethod(Intent intent)
        {
            // A missing intent or missing extras return Normal. A bundle without the key also gets
            // Normal through GetInt's default.
            if (intent == null || intent.Extras == null)
            {
                return AppLaunchMethod.Normal;
            }
            return (AppLaunchMethod)intent.Extras.GetInt(DATA_LAUNCH_METHOD, (int)AppLaunchMethod.Normal);
        }
    }

    //Extensions to help with default metrics
    public static class HitBuilderExtensions
    {
        /// <summary>
        /// Starts from the defaults for App.User and appends any extras, then sets each metric on
        /// the builder by its index. Callers must keep chaining from the builder this returns.
        /// </summary>
        public static HitBuilder SetDefaultMetrics(this HitBuilder builder, CustomMetric[] extras = null)
        {
            var metrics = CustomMetric.GetDefaultMetrics(App.User);

            if (extras != null)
            {
                metrics.AddRange(extras);
            }

            foreach (var metric in metrics)
            {
                builder = builder.SetCustomMetric(metric.index, (float)metric.value);
            }

            return builder;
        }
    }
}
