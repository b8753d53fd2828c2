/*
 * Choice ordering modes as string constants and an enum. @fixed needs the verbatim prefix because
 * fixed is a C# keyword, and its serialized name is still fixed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class QuestionChoiceOrder {
		public const string FIXED = "fixed";
		public const string RANDOM = "random";
		public const string ROTATE = "rotate";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum QuestionChoiceOrderEnum {
		@fixed,
		random,
		rotate
	}
}
