/*
 * Project kinds as PascalCase string constants and a matching enum whose members
 * StringEnumConverter writes by name. For example, both SURVEY and Survey give the text Survey.
 */
namespace Survey.Enums {
	using Newtonsoft.Json;
	using Newtonsoft.Json.Converters;

	public static class ProjectType {
		public const string SURVEY = "Survey";
		public const string MERCHANDISING_SINGLE = "MerchandisingSingle";
		public const string MERCHANDISING_MULTIPLE = "MerchandisingMultiple";
		public const string MESSAGE = "Message";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum ProjectTypeEnum {
		Survey,
		MerchandisingSingle,
		MerchandisingMultiple,
		Message
	}
}
