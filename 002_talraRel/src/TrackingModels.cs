/*
 * Models for a per-day log: DailyLog groups LogEntry items under one day and derives a file name
 * from that day, left out of JSON; LogEntry prints as timestamp, colon, message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace talraRel
{
    public class DailyLog
    {
        public DateTime day { get; set; }

        [JsonIgnore]
        public string name
        {
            get
            {
                return "Log_" + day.ToString("yyyy-MM-dd") + ".json";
            }
        }

        public List<LogEntry> entries { get; set; }
    }

    public class LogEntry
    {
        public DateTime timestamp { get; set; }
        public string message { get; set; }

        public override string ToString()
        {
            return $"{timestamp}: {message}";
        }
    }
}
