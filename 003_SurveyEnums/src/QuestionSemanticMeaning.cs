/*
 * Semantic meaning values for questions, as forty-six string constants and an enum with the same
 * forty-six members in the same order, serialized by member name. Because the converter matches by
 * name, each constant must stay identical to its member's name. Numeric values follow declaration
 * order from 0, so adding new members at the end keeps the existing numbers unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	/// <summary>
	/// These are the string forms of the values. Each equals the name of the matching enum member
	/// below; for example, FACINGS and facings both give facings.
	/// </summary>
	public static class QuestionSemanticMeaning {
		public const string NONE = "none";
		public const string COMPLETION_CHECK = "completion_check";
		public const string EXPIRED_PRODUCT_COUNT = "expired_product_count";
		public const string FACINGS = "facings";
		public const string FILLED = "filled";
		public const string GROCERY_MANAGER_NAME = "grocery_manager_name";
		public const string INV_COUNT = "inv_count";
		public const string LIST_PRICE = "list_price";
		public const string MANAGER_NAME = "manager_name";
		public const string MISSING_PRICE_TAG = "missing_price_tag";
		public const string MISSING_PROMO_TAG = "missing_promo_tag";
		public const string NEEDED = "needed";
		public const string OPTIONAL = "optional";
		public const string ORDER_PLACED = "order_placed";
		public const string PRESENCE_INSTOCK = "presence_instock";
		public const string PRESENCE_OUTOFSTOCK = "presence_outofstock";
		public const string PRESENCE_VOID = "presence_void";
		public const string PRESENCE = "presence";
		public const string PRODUCE_MANAGER_NAME = "produce_manager_name";
		public const string PRODUCT = "product";
		public const string PROMOTIONAL_PRICE = "promotional_price";
		public const string STORE_EXTERIOR_PHOTO = "store_exterior_photo";
		public const string STORE_INTERIOR_PHOTO = "store_interior_photo";
		public const string STORE_REGISTERS_SELFCHECKOUT = "store_registers_selfcheckout";
		public const string STORE_REGISTERS_TOTAL = "store_registers_total";
		public const string STORE_STATUS = "store_status";
		public const string BUYBACK_AMOUNT = "buyback_amount";
		public const string END_CAP_AISLE = "end_cap_aisle";
		public const string END_CAP_LOCATION = "end_cap_location";
		public const string END_CAP_LEFT = "end_cap_left";
		public const string END_CAP_CENTER = "end_cap_center";
		public const string END_CAP_RIGHT = "end_cap_right";
		public const string END_CAP_BRAND = "end_cap_brand";
		public const string END_CAP_ITEM = "end_cap_item";
		public const string UNIVERSAL_PRODUCT_CODE = "universal_product_code";
		public const string MERCHANDISING_TASK = "merchandising_task";
		public const string IRC_PLACED = "irc_placed";
		public const string PRODUCT_INTEREST = "product_interest";
		public const string PRODUCTS_ORDERED = "products_ordered";
		public const string RESTOCKED = "restocked";
		public const string BACKROOM_AVAILABILITY = "backroom_availability";
		public const string FOLLOWUP = "followup";
		public const string VISIT_COMPLETION = "visit_completion";
		public const string LEAD_GENERATION_FOUND = "lead_generation_found";
		public const string LEAD_GENERATION_PHOTOS = "lead_generation_photos";
		public const string LEAD_GENERATION_OOS = "lead_generation_oos";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum QuestionSemanticMeaningEnum {
		/// <summary>
		/// As the first member, none gets 0, the default of any uninitialized field of this enum
		/// type, so an unset value reads as none.
		/// </summary>
		none,
		completion_check,
		expired_product_count,
		facings,
		filled,
		grocery_manager_name,
		inv_count,
		list_price,
		manager_name,
		missing_price_tag,
		missing_promo_tag,
		needed,
		optional,
		order_placed,
		presence_instock,
		presence_outofstock,
		presence_void,
		/// <summary>
		/// presence follows its three prefixed variants rather than preceding them, and its number
		/// is 17. Reordering here changes the numeric value of every later member.
		/// </summary>
		presence,
		produce_manager_name,
		product,
		promotional_price,
		store_exterior_photo,
		store_interior_photo,
		store_registers_selfcheckout,
		store_registers_total,
		store_status,
		buyback_amount,
		/// <summary>
		/// The seven end_cap members run consecutively from 27 through 33, in the same order as the
		/// END_CAP_ constants above.
		/// </summary>
		end_cap_aisle,
		end_cap_location,
		end_cap_left,
		end_cap_center,
		end_cap_right,
		end_cap_brand,
		end_cap_item,
		universal_product_code,
		merchandising_task,
		irc_placed,
		product_interest,
		products_ordered,
		restocked,
		backroom_availability,
		followup,
		visit_completion,
		lead_generation_found,
		lead_generation_photos,
		lead_generation_oos
	}
}
