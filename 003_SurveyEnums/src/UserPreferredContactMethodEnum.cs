/*
 * Enum for contact methods, written by member name, with none as the 0 default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserPreferredContactMethodEnum {
		none, email, app, phone, text
	}
}
