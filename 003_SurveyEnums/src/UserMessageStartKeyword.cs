/*
 * Start keywords start and yes as string constants and an enum serialized by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class UserMessageStartKeyword {
		public const string START = "start";
		public const string YES = "yes";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserMessageStartKeywordEnum {
		start,
		yes
	}
}
