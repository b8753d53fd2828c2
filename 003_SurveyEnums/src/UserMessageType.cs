/*
 * Message kinds as string constants and a matching enum serialized by member name. Inbound
 * variants are separate values, such as sms and sms_inbound, so an equality test on sms does not
 * match sms_inbound. Each constant equals its member's name, so both forms convert by plain text
 * comparison.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class UserMessageType {
		public const string NOTE = "note";
		public const string EMAIL = "email";
		public const string SMS = "sms";
		public const string PUSH = "push";
		public const string PUSH_INBOUND = "push_inbound";
		public const string SMS_INBOUND = "sms_inbound";
		public const string EMAIL_INBOUND = "email_inbound";
		public const string ZENDESK_TICKET = "zendesk_ticket";
		public const string TWILIO_CHAT = "twilio_chat";
		public const string FORWARD = "forward";
		public const string USER = "user";
		public const string SMART = "smart";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserMessageTypeEnum {
		note,
		email,
		sms,
		push,
		push_inbound,
		sms_inbound,
		email_inbound,
		zendesk_ticket,
		twilio_chat,
		forward,
		user,
		smart
	}
}
