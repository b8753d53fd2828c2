/*
 * Describes one survey section with its questions, transitions and inventory filters, and derives
 * display values for it. visible_questions keeps only questions not hidden by transitions and of a
 * supported response type, and the status and count labels are both computed from that list, so
 * they follow each question's isAnswered. Inventory sections show STARTED instead of IN PROGRESS
 * and get no count.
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
	public class SectionModel : ITransitionTarget
	{
		public string _id { get; set; }
		public string key { get; set; }
		public string name { get; set; }
		public string description { get; set; }
		public string type { get; set; }
		public string compiled_logic { get; set; }
		public bool hide_in_preview { get; set; }
		public bool sort_by_category { get; set; }
		public List<TransitionModel> transitions { get; set; }
		public List<QuestionModel> questions { get; set; }
		public List<FilterModel> inventory_item_filters { get; set; }
		public bool is_currently_shown { get; set; }
		public bool order_sheet_supported { get; set; }
		public bool enable_barcode_ocr { get; set; }
		public List<string> attachments_ids { get; set; }
		public Dictionary<string, List<string>> product_questions { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public List<ITransition> active_transitions
		{
			get
			{
				return transitions.AsNotNull().Cast<ITransition>().ToList();
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool is_inventory
		{
			get
			{
				return type == "inventory";
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public List<QuestionModel> visible_questions
		{
			get
			{
				return questions.AsNotNull().Where(x => !x.is_transition_hidden && x.IsSupported).ToList();
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public string pretty_name
		{
			get
			{
				return Utilities.OnNull(name, " ").ToUpper();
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
				// Unlike QuestionModel.pretty_description this runs without Singleline, so a tag
				// split across a line break is left in place.
				return Regex.Replace(description, "<.*?>", string.Empty);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public FormattedString status
		{
			get
			{
				var formatted_string = new FormattedString();
				formatted_string.Spans.Add(new Span { Text = "STATUS: ", ForegroundColor = UI.DarkGrey });
				// COMPLETE when every visible question is answered, which also holds for a section
				// with no visible questions since 0 minus 0 is 0; otherwise NOT STARTED when none
				// is answered.
				if (visible_questions.Count - visible_questions.Count(x => x.isAnswered) == 0)
				{
					formatted_string.Spans.Add(new Span { Text = "COMPLETE", ForegroundColor = UI.Highlight });
				}
				else if (visible_questions.Count(x => x.isAnswered) == 0)
				{
					formatted_string.Spans.Add(new Span { Text = "NOT STARTED", ForegroundColor = UI.DarkGrey });
				}
				else if (is_inventory)
				{
					formatted_string.Spans.Add(new Span { Text = "STARTED", ForegroundColor = UI.DarkGrey });
				}
				else
				{
					formatted_string.Spans.Add(new Span { Text = "IN PROGRESS", ForegroundColor = UI.DarkGrey });
				}
				return formatted_string;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public FormattedString count
		{
			get
			{
				if (is_inventory)
				{
					// string.Empty is returned through Xamarin.Forms' implicit conversion from
					// string to FormattedString.
					return string.Empty;
				}
				var formatted_string = new FormattedString();
				// Readonly questions are left out of both totals; with 5 countable and 4 answered,
				// remaining is 1 and the text reads 1 ITEM REMAINING in red, while 0 remaining
				// reads 0 ITEMS REMAINING in dark grey.
				int total_questions = visible_questions.Count(q => q.response_type != "readonly");
				if(total_questions == 0){
					return string.Empty;
				}
				int remaining_questions = total_questions - visible_questions.Count(x => x.response_type != "readonly" && x.isAnswered);
				string capped_text = " ITEMS REMAINING";
				if (remaining_questions == 1)
				{
					capped_text = " ITEM REMAINING";
				}
				if (remaining_questions > 0)
				{
					formatted_string.Spans.Add(new Span { Text = remaining_questions.ToString() + capped_text, ForegroundColor = UI.Red });
				}
				else
				{
					formatted_string.Spans.Add(new Span { Text = remaining_questions.ToString() + capped_text, ForegroundColor = UI.DarkGrey });
				}
				return formatted_string;
			}
		}
	}
}
