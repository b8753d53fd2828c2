/*
 * Place availability states as string constants and an enum serialized by member name. Here the
 * values are capitalized, and each constant still matches its member's name exactly, case
 * included.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class ProjectPlaceAvailability {
		public const string ADVANCED = "Advanced";
		public const string OPEN = "Open";
		public const string CLAIMING = "Claiming";
		public const string REQUESTING = "Requesting";
		public const string RESTRICTED = "Restricted";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum ProjectPlaceAvailabilityEnum {
		Advanced,
		Open,
		Claiming,
		Requesting,
		Restricted
	}
}
