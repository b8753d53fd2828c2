/*
 * Billing item kinds as string constants and an enum whose members StringEnumConverter writes by
 * name. Each constant matches the JSON text of its member; for example, PERCENTAGE_TOTAL and
 * percentage_total both give percentage_total.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class BillingItemType {
		public const string FLAT = "flat";
		public const string PER_VISIT = "per_visit";
		public const string PERCENTAGE_PER_VISIT = "percentage_per_visit";
		public const string PERCENTAGE_TOTAL = "percentage_total";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum BillingItemTypeEnum {
		flat,
		per_visit,
		percentage_per_visit,
		percentage_total
	}
}
