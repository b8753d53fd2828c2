/*
 * Advanced billing item kinds as string constants and a matching enum. StringEnumConverter writes
 * each member by its name, so each constant equals its member's JSON text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class AdvancedBillingItemType {
		public const string FIXED_PER_VISIT = "fixed_per_visit";
		public const string VARIABLE_PER_VISIT = "variable_per_visit";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum AdvancedBillingItemTypeEnum {
		fixed_per_visit,
		variable_per_visit
	}
}
