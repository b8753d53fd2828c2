/*
 * Enum counterpart of the ProjectWorkAttribute constants. StringEnumConverter writes each member
 * by name, and the declaration order matches the helper arrays there.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	[JsonConverter(typeof(StringEnumConverter))]
	public enum ProjectWorkAttributeEnum {
		audit,
		advanced_audit,
		installation,
		restocking,
		selling,
		demo,
		representation,
		distribution,
		shipment_required,
		shipment_clientdirect,
		tier_1,
		full_time,
		part_time,
		resets,
		firebrand,
		pilot
	}
}
