/*
 * Video quality levels low, medium and high as string constants and an enum serialized by member
 * name, numbered 0 to 2.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class QuestionVideoQuality {
		public const string LOW = "low";
		public const string MEDIUM = "medium";
		public const string HIGH = "high";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum QuestionVideoQualityEnum {
		low,
		medium,
		high
	}
}
