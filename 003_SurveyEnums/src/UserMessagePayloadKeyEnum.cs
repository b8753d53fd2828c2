/*
 * Enum counterpart of the UserMessagePayloadKey constants, serialized by member name. Member
 * names, including the PascalCase ForceAssignmentUpload, MessagesActionType and ShareText, match
 * the constant strings exactly, and there are no members for the prefix and suffix helpers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserMessagePayloadKeyEnum {
		subcategory_title,
		subcategory_assigned_surveys,
		subcategory_all_surveys,
		type,
		message,
		survey_id,
		response_id,
		latitude,
		longitude,
		tracking_code,
		tracking_carrier,
		template,
		subject,
		json_data,
		to_override,
		universal_link,
		universal_link_label,
		is_system,
		admin_id,
		chat_channel_id,
		assignment_id,
		confirmation_message,
		confirmation_batch_id,
		new_assignment_message,
		new_batch_id,
		offer_batch_id,
		place_id,
		place_survey_id,
		zendesk_ticket,
		ForceAssignmentUpload,
		MessagesActionType,
		ShareText
	}
}
