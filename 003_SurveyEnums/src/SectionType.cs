/*
 * Section kinds as string constants and an enum serialized by member name. @null is first, so it
 * is the numeric 0 default, and its JSON text is the string null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class SectionType {
		public const string NULL = "null";
		public const string NORMAL = "normal";
		public const string DISQUALIFIED = "disqualified";
		public const string INVENTORY = "inventory";
		public const string FINISHED = "finished";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum SectionTypeEnum {
		@null,
		normal,
		disqualified,
		inventory,
		finished
	}
}
