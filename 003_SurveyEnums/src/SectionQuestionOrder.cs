/*
 * Section question ordering as string constants and an enum. It repeats the choice order modes and
 * adds null, whose @null member is 0 and so is the default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class SectionQuestionOrder {
		public const string NULL = "null";
		public const string FIXED = "fixed";
		public const string RANDOM = "random";
		public const string ROTATE = "rotate";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum SectionQuestionOrderEnum {
		@null,
		@fixed,
		random,
		rotate
	}
}
