/*
 * Inventory filter rule kinds as string constants and a matching enum. dont_show and only_show are
 * marked Obsolete in both places, so code that names them compiles with a warning, while show does
 * not.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Survey.Enums {
	public static class InventoryFilterRuleType {
		[Obsolete]
		public const string DONT_SHOW = "dont_show";
		[Obsolete]
		public const string ONLY_SHOW = "only_show";
		public const string SHOW = "show";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum InventoryFilterRuleTypeEnum {
		[Obsolete]
		dont_show,
		[Obsolete]
		only_show,
		show
	}
}
