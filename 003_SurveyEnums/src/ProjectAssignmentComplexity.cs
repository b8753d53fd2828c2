/*
 * Assignment complexity levels green, yellow and red as string constants and an enum that
 * StringEnumConverter writes by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class ProjectAssignmentComplexity {
		public const string GREEN = "green";
		public const string YELLOW = "yellow";
		public const string RED = "red";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum ProjectAssignmentComplexityEnum {
		green,
		yellow,
		red
	}
}
