/*
 * Photo quality levels as string constants and an enum serialized by member name. Members run from
 * low at 0 to pano at 5 in declaration order, so inserting one shifts the numbers after it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Survey.Enums {
	public static class QuestionPhotoQuality {
		public const string LOW = "low";
		public const string STANDARD = "standard";
		public const string HIGH = "high";
		public const string XLARGE = "xlarge";
		public const string MAX = "max";
		public const string PANO = "pano";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum QuestionPhotoQualityEnum {
		low,
		standard,
		high,
		xlarge,
		max,
		pano
	}
}
