/*
 * Question answer kinds as string constants and a matching enum serialized by member name. Three
 * kinds, sorted_select, rating_scale_with_labels and audio, are marked Obsolete in both places.
 * Code that names them compiles with a warning, while JSON carrying those strings still maps onto
 * the members.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Survey.Enums {
	public static class QuestionResponseType {
		public const string NULL = "null";
		public const string READONLY = "readonly";
		public const string INTEGER = "integer";
		public const string DECIMAL = "decimal";
		public const string FREE_TEXT = "free_text";
		public const string OPEN_ENDED_TEXT = "open_ended_text";
		public const string SINGLE_SELECT = "single_select";
		public const string MULTIPLE_SELECT = "multiple_select";
		[Obsolete]
		public const string SORTED_SELECT = "sorted_select";
		public const string RATING_SCALE = "rating_scale";
		[Obsolete]
		public const string RATING_SCALE_WITH_LABELS = "rating_scale_with_labels";
		[Obsolete]
		public const string AUDIO = "audio";
		public const string VIDEO = "video";
		public const string PHOTO = "photo";
		public const string TIME = "time";
		public const string DURATION = "duration";
		public const string DATE = "date";
		public const string COMPUTED = "computed";
		public const string BARCODE = "barcode";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum QuestionResponseTypeEnum {
		@null,
		@readonly,
		integer,
		@decimal,
		free_text,
		open_ended_text,
		single_select,
		multiple_select,
		[Obsolete]
		sorted_select,
		rating_scale,
		[Obsolete]
		rating_scale_with_labels,
		[Obsolete]
		audio,
		video,
		photo,
		time,
		duration,
		date,
		computed,
		barcode
	}
}
