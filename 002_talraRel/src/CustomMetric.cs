using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// An analytics custom metric; its index is the number of its type.
    /// </summary>
    public class CustomMetric
    {
        public CustomMetricType type { get; private set; }

        public double value { get; private set; }

        public int index => (int)type;

        public CustomMetric(CustomMetricType type, double value)
        {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// Sent with every hit: the account age in days, when the user has a registration date.
        /// </summary>
        public static List<CustomMetric> GetDefaultMetrics(UserModel user)
        {
            var metrics = new List<CustomMetric>();

            if (user?.registration_date != null)
            {
                metrics.Add(new CustomMetric(CustomMetricType.account_age, Math.Floor(DateTime.UtcNow.Subtract(user.registration_date.Value).TotalDays)));
            }

            return metrics;
        }

        /// <summary>
        /// Metrics added to a hit on top of the defaults: the app's storage use in megabytes when
        /// includeStorage.
        /// </summary>
        public static IEnumerable<CustomMetric> GetMetrics(bool includeStorage)
        {
            var metrics = new List<CustomMetric>();

            var deviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();
            if (includeStorage && deviceInfo != null)
            {
                metrics.Add(new CustomMetric(CustomMetricType.storage_used_mb, deviceInfo.GetAppStorageBytes() / 1_000_000.0));
            }

            return metrics;
        }
    }
}
