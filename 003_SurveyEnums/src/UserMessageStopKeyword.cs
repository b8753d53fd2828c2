/*
 * Stop keywords such as stop, unsubscribe and quit as lowercase string constants and a matching
 * enum. The converter writes each member by its lowercase name, exactly as listed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class UserMessageStopKeyword {
		public const string STOP = "stop";
		public const string STOPALL = "stopall";
		public const string UNSUBSCRIBE = "unsubscribe";
		public const string CANCEL = "cancel";
		public const string END = "end";
		public const string QUIT = "quit";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserMessageStopKeywordEnum {
		stop,
		stopall,
		unsubscribe,
		cancel,
		end,
		quit
	}
}
