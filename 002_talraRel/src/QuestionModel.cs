/*
 * Models one survey question as a bindable object that carries its configuration and current
 * answer state, and derives display values, validation flags and capture settings from them.
 * isAnswered, read by color, is_required_and_unanswered and SectionModel's progress labels, counts
 * a non-empty answer, a selected choice, a non-empty images_list or a barcode_list passing
 * HasItems. Choose loads a stored AnswerModel into choices, images_list or answer by
 * response_type, and GetQuestionView picks the control for that response_type. Choices and
 * transitions reach the transition logic through the interface members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Survey.Helper;
using Survey.TransitionLogic;
using Xamarin.Forms;

namespace talraRel
{
	public class QuestionModel : Model, ITransitionValueProvider, ITransitionTarget, IShimTarget
	{

		public string _id { get; set; }
		/// <summary>
		/// Starts empty rather than null; isAnswered tests it with IsNullOrEmpty, so both count as
		/// unanswered.
		/// </summary>
		public string _answer = "";
		[Newtonsoft.Json.JsonIgnore]
		bool _should_show_preview_description = false;

		public string answer
		{
			get
			{
				return _answer;
			}
			set
			{
				if (value != _answer)
				{
					_answer = value;
					NotifyPropertyChanged("answer");
				}
			}
		}

		public DateTime last_answered_at { get; set; }
		public string key { get; set; }
		public string text { get; set; }
		public string description { get; set; }
		public string response_type { get; set; }

		/* Multi-Response settings */
		public bool multiple_response { get; set; }

		/* Photo settings */
		public string photo_quality { get; set; }
		/// <summary>
		/// When above 0 this overrides the photo_quality string in PhotoScale, capped at 1.
		/// </summary>
		public float photo_quality_float { get; set; }
		/// <summary>
		/// Per-platform JPEG quality; a value above 0 takes precedence in JpegQuality and is capped
		/// at 1.
		/// </summary>
		public float jpeg_quality_ios { get; set; }
		public float jpeg_quality_android { get; set; }

		/* Video Settings */
		public string video_quality { get; set; }
		public int video_length { get; set; }


		/* Numerical settings */
		public string min { get; set; }
		public string max { get; set; }
		public string min_label { get; set; }
		public string max_label { get; set; }

		/* Style settings */
		public string hint { get; set; }
		public string prefix { get; set; }
		public string postfix { get; set; }
		public string date_format { get; set; }

		/* Multi-selection */
		public int multiselection_limit { get; set; }
		public int multiselection_min { get; set; }


		/* Choices */
		public ChoiceModel[] choices { get; set; }

		public List<TransitionModel> transitions { get; set; }

		/// <summary>
		/// When true, SectionModel.visible_questions leaves this question out.
		/// </summary>
		public bool is_transition_hidden { get; set; }
		


		/* Computed */
		[Newtonsoft.Json.JsonIgnore]
		public bool is_disabled_not_carried { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public bool is_disabled_out_of_stock { get; set; }



		public string[] images_list { get; set; }

		public List<BarcodeAnswer> barcode_list { get; set; }

		public List<RecognizedTextAnswer> recognized_text { get; set; }

		public bool should_scale_description_images { get; set; }
		public double latitude { get; set; }
		public double longitude { get; set; }
		public double? geo_accuracy { get; set; }

		public string section_name { get; set; }

		public bool is_required { get; set; }

		public bool include_barcodes { get; set; }
		public bool include_text_recognition { get; set; }

		public string semantic_meaning { get; set; }

		public bool is_presence_question { get; set; }
		public bool disabled_on_not_carried { get; set; }
		public bool disabled_on_unanswered_presence { get; set; }
		public string default_not_carried_answer { get; set; }
		public string default_out_of_stock_answer { get; set; }
		public bool disable_library_option { get; set; }
		public bool enable_barcode_ocr { get; set; }
		public bool enable_barcode_photo { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public bool should_show_preview_description
		{
			get
			{
				return _should_show_preview_description;
			}
			set
			{
				// The flag can change only while the tag-stripped description has non-whitespace
				// text, so a question without a description never enters preview.
				if (_should_show_preview_description != value && !string.IsNullOrWhiteSpace(this.pretty_description))
				{
					_should_show_preview_description = value;
					NotifyPropertyChanged("should_show_preview_description");
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionValue> transition_choices
		{
			get
			{
				// ToList builds a new list on every read, so adding or removing entries does not
				// change choices.
				return choices.AsNotNull().Cast<ITransitionValue>().ToList();
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public List<ITransition> active_transitions
		{
			get
			{
				return transitions.AsNotNull().Cast<ITransition>().ToList();
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public List<ITransitionValue> answer_choices
		{
			get
			{
				return transition_choices;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool is_required_and_unanswered
		{
			get
			{
				// Readonly questions are never reported as required and unanswered, whatever
				// is_required says.
				return response_type != "readonly" && !isAnswered && is_required;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string pretty_description
		{
			get
			{
				if (string.IsNullOrEmpty(description))
				{
					return string.Empty;
				}
				// The non-greedy pattern removes each tag on its own and Singleline lets a tag
				// spanning line breaks match, so <b>Shelf</b> check becomes Shelf check.
				return Regex.Replace(description, "<.*?>", string.Empty, RegexOptions.Singleline);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool isAnswered
		{
			get
			{
				// recognized_text is not consulted, so OCR results alone do not make a question
				// answered.
				if (!string.IsNullOrEmpty(_answer))
				{
					return true;
				}
				if (choices != null && choices.Count(x => x.selected) > 0)
				{
					return true;
				}
				if (images_list != null && images_list.Length > 0)
				{
					return true;
				}
				if (barcode_list != null && barcode_list.HasItems())
				{
					return true;
				}
				return false;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool hasImages
		{
			get
			{
				// Photo, video and audio questions always report images; other types only when
				// some barcode has a non-empty image_name.
				if (response_type == "photo" || response_type == "video" || response_type == "audio")
				{
					return true;
				}
				else
				{
					if (barcode_list.HasItems())
					{
						return barcode_list.Any(x => !string.IsNullOrEmpty(x?.image_name));
					}
					return false;
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public Color color
		{
			get
			{
				if (isAnswered)
				{
					return UI.Highlight;
				}
				return UI.Black;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string expandCollapsePath
		{
			get
			{
				if (should_show_preview_description)
				{
					return "collapse.png";
				}
				return "expand.png";
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool showExpandCollapse
		{
			get
			{
				// Uses the tag-stripped, trimmed description, so a description of only markup or
				// whitespace shows no toggle.
				if (!string.IsNullOrEmpty(pretty_description?.Trim()))
				{
					return true;
				}
				return false;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string iconPath
		{
			get
			{
				// Types without a case here, such as date, barcode and audio, fall back to
				// textIcon.png.
				switch (response_type)
				{
					case "multiple_select":
						return "multipleSelectIcon.png";
					case "single_select":
						return "singleSelectIcon.png";
					case "open_ended_text":
					case "free_text":
						return "textIcon.png";
					case "photo":
						return "photoIcon.png";
					case "video":
						return "videoIcon.png";
					case "readonly":
						return "readOnlyIcon.png";
					case "time":
						return "timeIcon.png";
					case "duration":
						return "durationIcon.png";
					case "integer":
					case "decimal":
						return "numericalIcon.png";
					case "rating_scale":
						return "ratingScaleIcon.png";
					default:
						return "textIcon.png";
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool? presence_answer
		{
			get
			{
				// in_stock maps to true, out_of_stock to false, and anything else, including none,
				// to null.
				switch (selected_presence_type)
				{
					case "in_stock":
						return true;
					case "out_of_stock":
						return false;
					default:
						return null;
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string selected_presence_type
		{
			get
			{
				// Gives none for a non-presence question or when no choice is selected; otherwise
				// the first selected choice's presence_type, which may itself be null.
				if (is_presence_question == false || choices == null || choices.Count(c => c.selected) == 0 || choices.FirstOrDefault(c => c.selected) == null)
				{
					return "none";
				}
				return choices.First(c => c.selected).presence_type;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string adjusted_hint
		{
			get
			{
				// An explicit hint wins; otherwise decimal and integer get a placeholder showing
				// their number format.
				if (!string.IsNullOrWhiteSpace(hint))
				{
					return hint;
				}
				switch (response_type)
				{
					case "decimal":
						return "0.00";
					case "integer":
						return "0";
					default:
						return "";
				}
			}
		}

		/* Logic Check */
		[Newtonsoft.Json.JsonIgnore]
		public bool is_last_item { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public bool IsSupported
		{
			get
			{
				// Gates both GetQuestionView and SectionModel.visible_questions, so a type missing
				// here is neither rendered nor counted.
				switch (response_type)
				{
					case "readonly":
					case "date":
					case "time":
					case "free_text":
					case "integer":
					case "decimal":
					case "barcode":
					case "single_select":
					case "multiple_select":
					case "open_ended_text":
					case "duration":
					case "photo":
					case "video":
					case "audio":
					case "rating_scale":
						return true;
					default:
						return false;
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public float JpegQuality
		{
			get
			{
				// Starts at 0.8 on Android and 0.4 elsewhere, and a positive platform setting
				// wins; otherwise iOS maps PhotoScale above 0.99 to 0.9 and above 0.49 to 0.6,
				// while the last branch, reached on any non-iOS platform, maps above 0.49 to 1.0.
				// For example photo_quality high gives PhotoScale 0.8, so iOS uses 0.6 and Android
				// 1.0.
				var scale = App.IsAndroid ? 0.8f : 0.4f;
				if (App.IsIos && jpeg_quality_ios > 0)
				{
					scale = Math.Min(jpeg_quality_ios, 1);
				}
				else if (App.IsAndroid && jpeg_quality_android > 0)
				{
					scale = Math.Min(jpeg_quality_android, 1);
				}
				else if (App.IsIos)
				{
					if (PhotoScale > 0.99f)
					{
						scale = 0.9f;
					}
					else if (PhotoScale > 0.49f)
					{
						scale = 0.6f;
					}
				}
				else
				{
					if (PhotoScale > 0.49f)
					{
						scale = 1.0f;
					}
				}
				return scale;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public float PhotoScale
		{
			get
			{
				// A positive photo_quality_float is used, capped at 1; otherwise low gives 0.1,
				// standard or empty 0.4, high 0.8, max or pano 1.0, and any other name keeps 0.4.
				var scale = 0.4f;
				if (photo_quality_float > 0)
				{
					scale = Math.Min(1f, photo_quality_float);
				}
				else if (string.IsNullOrEmpty(this?.photo_quality) || photo_quality == "standard")
				{
					scale = 0.4f;
				}
				else if (photo_quality == "low")
				{
					scale = 0.1f;
				}
				else if (photo_quality == "high")
				{
					scale = 0.8f;
				}
				else if (photo_quality == "max" || photo_quality == "pano")
				{
					scale = 1.0f;
				}
				return scale;
			}
		}

		public IQuestionView GetQuestionView(SurveyModel response, Page page, PageData restoreBundle = null)
		{
			// Unsupported types give null; time and duration share one control, free_text, integer
			// and decimal share one, and video and audio share one.
			if (!IsSupported)
			{
				return null;
			}
			switch (response_type)
			{
				case "date":
					return new _Question_date(this);
				case "time":
				case "duration":
					return new _Question_time(this);
				case "free_text":
				case "integer":
				case "decimal":
					return new _Question_free_text(this);
				case "open_ended_text":
					return new _Question_open_ended_text(this);
				case "readonly":
					return new _Question_readonly(this, response);
				case "single_select":
					return new _Question_single_select(this, false);
				case "multiple_select":
					return new _Question_multiple_select(this);
				case "photo":
					return new _Question_photo(this, page, response, restoreBundle);
				case "video":
				case "audio":
					return new _Question_video(this, page);
				case "rating_scale":
					return new _Question_rating_scale(this);
				case "barcode":
					return new _Question_barcode(this, page, response, null);
				default:
					return null;
			}
		}

		public void ClearChoices()
		{
			if (choices == null)
			{
				return;
			}
			foreach (var c in choices)
			{
				// Deselection goes through ChoiceModel.selected, so only choices that were
				// selected raise change notifications.
				c.selected = false;
			}
		}

		public void Choose(AnswerModel answer)
		{
			if (answer == null)
			{
				return;
			}
			if (choices != null)
			{
				// When valueToStringArray is non-null, every choice whose value it contains is
				// selected; otherwise answer.value is cast to string and matched exactly. Existing
				// selections are never cleared here, only added to.
				if (answer.value != null && answer.valueToStringArray != null)
				{
					var valueAsArray = answer.valueToStringArray;

					foreach (var c in choices)
					{
						if (valueAsArray.Contains(c.value))
						{
							c.selected = true;
						}
					}
				}
				else
				{
					var answer_string = (string)answer.value;
					if (answer_string != null)
					{
						foreach (var c in choices)
						{
							if (answer_string == c.value)
							{
								c.selected = true;
							}
						}
					}
				}
			}
			if (string.IsNullOrEmpty(this.response_type))
			{
				return;
			}
			switch (this.response_type)
			{
				case "multiple_select":
				case "single_select":
					// Select types copy each other_choices text into optional_value of the choice
					// whose value equals the key, then break, leaving answer untouched.
					foreach (var other_choice in answer.other_choices.AsNotNull())
					{
						if (!string.IsNullOrEmpty(other_choice.Key) && choices.HasItems())
						{
							var choiceToUpdate = choices.FirstOrDefault(x => x != null && x.value == other_choice.Key);
							if (choiceToUpdate != null)
							{
								choiceToUpdate.optional_value = other_choice.Value;
							}
						}
					}
					break;
				case "photo":
					// A photo answer replaces images_list; without photo data the switch breaks
					// and nothing else changes.
					if (answer.photo == null || answer.photoToStringArray == null)
					{
						break;
					}
					images_list = answer.photoToStringArray;
					return;
				case "video":
					if (String.IsNullOrEmpty(answer.video))
					{
						break;
					}
					this.answer = answer.video;
					return;
				default:
					// Every other type stores answer.value as the text answer, which notifies
					// through the answer setter.
					this.answer = (string)answer.value;
					return;
			}


		}

		public string GetShimReplacedDescription(SurveyModel response)
		{
			// Each shim key with a valid value is replaced by that value with a space added after
			// every comma, so a,b becomes a, b; without a description or shims the description is
			// returned unchanged.
			string final_description = description;
			if (Utilities.IsValid(description) && response != null && response.computed_shims.HasItems())
			{
				foreach (var shim in response.computed_shims.Where(x => Utilities.IsValid(x.Value)))
				{
					final_description = final_description.Replace(shim.Key, Utilities.OnNull(shim.Value, "").Replace(",", ", "));
				}
			}
			return final_description;
		}
	}
}
