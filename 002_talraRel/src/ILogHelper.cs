using System;
using System.Collections.Generic;

namespace talraRel {
    /// <summary>
    /// Write takes the time separately from the message.
    /// </summary>
    public interface ILogHelper {
        void Write(DateTime time, string message);
        /// <summary>
        /// Logs come back as DailyLog entries.
        /// </summary>
        List<DailyLog> GetLogs();
        /// <summary>
        /// This is exceptional enough to warrant a cleanup method, please do not abuse it as logs are very useful for customer support 98% of the time.
        /// </summary>
        void ClearLogs(DateTime beforeDate);
    }
}
