/*
 * Invoicing states, active and on hold, as string constants and an enum serialized by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class InvoicingStatus {
		public const string ACTIVE = "active";
		public const string ON_HOLD = "on_hold";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum InvoicingStatusEnum {
		active,
		on_hold
	}
}
