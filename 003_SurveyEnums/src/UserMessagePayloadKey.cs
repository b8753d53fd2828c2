/*
 * Keys for entries in a user message payload, mostly string constants whose text is the key
 * itself. Two members differ: SUBCATEGORY_PREFIX is a read-only property and ID_SUFFIX is a static
 * field, so neither is a compile-time constant and neither can appear in a switch case label or an
 * attribute argument. The last three keys are PascalCase while the rest are snake_case.
 * UserMessagePayloadKeyEnum mirrors every constant here but has no member for the prefix or the
 * suffix.
 */
namespace Survey.Enums {
	public static class UserMessagePayloadKey {
		/// <summary>
		/// Returns subcategory, the shared start of the three SUBCATEGORY_ keys below.
		/// </summary>
		public static string SUBCATEGORY_PREFIX { get { return "subcategory"; } }
		public const string SUBCATEGORY_TITLE = "subcategory_title";
		public const string SUBCATEGORY_ASSIGNED_SURVEYS = "subcategory_assigned_surveys";
		public const string SUBCATEGORY_ALL_SURVEYS = "subcategory_all_surveys";
		public const string TYPE = "type";
		public const string MESSAGE = "message";
		/// <summary>
		/// Holds _id, the ending shared by keys such as SURVEY_ID and PLACE_ID.
		/// </summary>
		public static string ID_SUFFIX = "_id";
		public const string SURVEY_ID = "survey_id";
		public const string RESPONSE_ID = "response_id";
		public const string LATITUDE = "latitude";
		public const string LONGITUDE = "longitude";
		public const string TRACKING_CODE = "tracking_code";
		public const string TRACKING_CARRIER = "tracking_carrier";
		public const string TEMPLATE = "template";
		public const string SUBJECT = "subject";
		public const string JSON_DATA = "json_data";
		public const string TO_OVERRIDE = "to_override";
		public const string UNIVERSAL_LINK = "universal_link";
		public const string UNIVERSAL_LINK_LABEL = "universal_link_label";
		public const string IS_SYSTEM = "is_system";
		public const string ADMIN_ID = "admin_id";
		public const string CHAT_CHANNEL_ID = "chat_channel_id";
		public const string ASSIGNMENT_ID = "assignment_id";
		public const string CONFIRMATION_MESSAGE = "confirmation_message";
		public const string CONFIRMATION_BATCH_ID = "confirmation_batch_id";
		public const string NEW_ASSIGNMENT_MESSAGE = "new_assignment_message";
		public const string NEW_BATCH_ID = "new_batch_id";
		public const string OFFER_BATCH_ID = "offer_batch_id";
		public const string PLACE_ID = "place_id";
		public const string PLACE_SURVEY_ID = "place_survey_id";
		public const string ZENDESK_TICKET = "zendesk_ticket";
		public const string FORCE_ASSIGNMENT_UPLOAD = "ForceAssignmentUpload";
		public const string MESSAGES_ACTION_TYPE = "MessagesActionType";
		public const string SHARE_TEXT = "ShareText";
	}
}
