/*
 * Models a place's inventory of items answered against a survey and derives per-section progress
 * from it. An answer counts as given when its value prints as a non-empty string or its barcode
 * list has items, and only answers to a section's visible questions count toward that section.
 * GetItemsRemaining feeds both GetStatus and GetCount, which turn the number into coloured spans.
 * filtered_items searches, sorts and groups items for display, and UPCE2A expands short UPC-E
 * barcodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace talraRel
{
	// an inventory is like an answer collection
	public class InventoryModel : Model
	{
		public string result_id { get; set; }

		public string survey_id { get; set; }

		public string place_id { get; set; }

		public List<QuestionModel> questions { get; set; }

		public ObservableCollectionEx<InventoryItemModel> items { get; set; }

		/// <summary>
		/// Returns null when no item is shown in the section, so callers can tell an empty section
		/// from a finished one. required_question_count counts items that hold a slot for a
		/// required question and also have some given answer to a visible question;
		/// required_answered_count counts items whose required answer is given.
		/// </summary>
		public int? GetItemsRemaining(SectionModel section, SurveyModel response)
		{
			var section_items = items.AsNotNull().Where(x => x.shown_in_sections.AsNotNull().Contains(section.key)).ToList();
			if (!section_items.HasItems())
			{
				return null;
			}

			var required_questions = section.visible_questions.Where(x => x.is_required);
			var required_question_count = section_items.Count(x => x.answers != null && x.answers.Any(a => required_questions.Any(r => r._id == a.question_id)) && x.answers.Any(a => (!String.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems()) && section.visible_questions.AsNotNull().Any(q => q._id == a.question_id)));
			var required_answered_count = section_items.Count(x => x.answers != null && x.answers.Any(a => required_questions.Any(r => r._id == a.question_id && (!String.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems()))));

			// Remaining is the number of items with no answer to a visible question, plus the
			// answered items that have a required answer slot left unfilled. For example, with 10 items, 7
			// answered, and 2 required slots of which 1 is filled, the result is 10 - 7 + 1 = 4.
			return section_items.Count - section_items.Count(x => x.answers != null && x.answers.Any(a => (!String.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems()) && section.visible_questions.AsNotNull().Any(q => q._id == a.question_id))) +
				(required_question_count - required_answered_count);

		}

		/// <summary>
		/// The getter overwrites this with the latest item time whenever items exist, so a value
		/// set here is returned only while items is empty or null.
		/// </summary>
		private DateTime _last_answered_at = DateTime.MinValue;
		public DateTime last_answered_at
		{
			get
			{
				if (items.HasItems())
				{
					_last_answered_at = items.AsNotNull().Select(x => x.last_answered_at).Max();
				}
				return _last_answered_at;
			}
			set
			{
				_last_answered_at = value;
			}
		}

		/// <summary>
		/// A section with no items yields an empty string without the STATUS prefix. Zero remaining
		/// reads COMPLETE; otherwise NOT STARTED when no section item has a given answer to a
		/// visible question, else STARTED.
		/// </summary>
		public FormattedString GetStatus(SectionModel section, SurveyModel response)
		{
			var result = new FormattedString();

			result.Spans.Add(new Span { Text = "STATUS: ", ForegroundColor = UI.DarkGrey });

			var section_items = items.AsNotNull().Where(x => x.shown_in_sections.AsNotNull().Contains(section.key)).ToList();
			if (!section_items.HasItems())
			{
				return new FormattedString();
			}

			var remaining = GetItemsRemaining(section, response);
			if (remaining == 0 && remaining != null)
			{
				result.Spans.Add(new Span { Text = "COMPLETE", ForegroundColor = UI.Highlight });
			}
			else if (section_items.Count(x => x.answers != null && x.answers.Any(a => (!String.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems()) && section.visible_questions.AsNotNull().Any(q => q._id == a.question_id))) == 0)
			{
				result.Spans.Add(new Span { Text = "NOT STARTED", ForegroundColor = UI.DarkGrey });
			}
			else
			{
				result.Spans.Add(new Span { Text = "STARTED", ForegroundColor = UI.DarkGrey });
			}

			return result;
		}

		/// <summary>
		/// When the section has no items, counts answered items across the whole inventory instead,
		/// green once any exist. Otherwise the remaining count is red above zero and grey at zero,
		/// with the singular word only for exactly one.
		/// </summary>
		public FormattedString GetCount(SectionModel section, SurveyModel response)
		{
			var result = new FormattedString();

			var remaining = GetItemsRemaining(section, response);
			var item_word = " ITEMS REMAINING";
			if (remaining == 1)
			{
				item_word = " ITEM REMAINING";
			}

			if (remaining == null)
			{
				var count = items.AsNotNull().Count(x => x.answers != null && x.answers.Any(a => (!String.IsNullOrEmpty(a.value?.ToString()) || a.barcode_list.HasItems()) && section.visible_questions.AsNotNull().Any(q => q._id == a.question_id)));
				result.Spans.Add(new Span { Text = String.Format("{0} ITEMS ANSWERED", count), ForegroundColor = count == 0 ? UI.DarkGrey : UI.Green });
				return result;
			}

			if (remaining > 0 && remaining != null)
			{
				result.Spans.Add(new Span { Text = remaining.ToString() + item_word, ForegroundColor = UI.Red });
			}
			else
			{
				result.Spans.Add(new Span { Text = remaining.ToString() + item_word, ForegroundColor = UI.DarkGrey });
			}
			return result;
		}

		/// <summary>
		/// UPCE must not be null. A 7-character code drops its last character and an 8-character
		/// code its first and last, leaving six digits; other lengths return unchanged. The sixth
		/// digit picks the expansion: for 123450 the 0 case gives 12000 plus 00345, so the result
		/// is 1200000345.
		/// </summary>
		public static string UPCE2A(string UPCE)
		{
			switch (UPCE.Length)
			{
				case 7:
					UPCE = UPCE.Substring(0, 6);
					goto case 6;
				case 8:
					UPCE = UPCE.Substring(1, 6);
					goto case 6;
				case 6:
					string upca_pre, upca_post;
					string UPC_1 = UPCE.Substring(0, 1);
					string UPC_2 = UPCE.Substring(1, 1);
					string UPC_3 = UPCE.Substring(2, 1);
					string UPC_4 = UPCE.Substring(3, 1);
					string UPC_5 = UPCE.Substring(4, 1);
					string UPC_6 = UPCE.Substring(5, 1);
					switch (UPC_6)
					{
						case "0":
						case "1":
						case "2":
							upca_pre = UPC_1 + UPC_2 + UPC_6 + "00";
							upca_post = "00" + UPC_3 + UPC_4 + UPC_5;
							break;
						case "3":
							upca_pre = UPC_1 + UPC_2 + UPC_3 + "00";
							upca_post = "000" + UPC_4 + UPC_5;
							break;
						case "4":
							upca_pre = UPC_1 + UPC_2 + UPC_3 + UPC_4 + "0";
							upca_post = "0000" + UPC_5;
							break;
						default:
							upca_pre = UPC_1 + UPC_2 + UPC_3 + UPC_4 + UPC_5;
							upca_post = "0000" + UPC_6;
							break;
					}
					return upca_pre + upca_post;
				default:
					return UPCE;
			}
		}

		/// <summary>
		/// Raises the change notification before building the result. A non-empty
		/// pre_filtered_items replaces items as the source, but an empty one falls back to all
		/// items. The filter is trimmed and lower-cased; the word needed keeps items with needed
		/// above zero and no filled value, and other text matches product or category
		/// case-insensitively or a barcode containing it. Groups are keyed by upper-case category
		/// when the section sorts by category, else by the product's upper-cased first letter, with
		/// empty products under an empty key.
		/// </summary>
		public ObservableCollection<Grouping<string, InventoryItemModel>> filtered_items(SectionModel section, string filter = "", List<InventoryItemModel> pre_filtered_items = null)
		{
			filter = Utilities.OnNull(filter, "").Trim().ToLower();

			// trigger for filtered items as well
			NotifyPropertyChanged("filtered_items");

			var item_list = items.ToList() as List<InventoryItemModel>;
			if (pre_filtered_items.HasItems())
			{
				item_list = pre_filtered_items;
			}

			return new ObservableCollection<Grouping<string, InventoryItemModel>>(
					item_list.OrderBy(i => section?.sort_by_category == true ? i.category : i.product)
					.Where(i => String.IsNullOrEmpty(filter) || ((filter == "needed" && i.needed > 0 && i.filled == null) || (!String.IsNullOrEmpty(filter) && filter != "needed" && (Utilities.OnNull(i.product, "").ToLower().Contains(filter) || Utilities.OnNull(i.barcode, "").Contains(filter) || Utilities.OnNull(i.category, "").ToLower().Contains(filter)))))
					.GroupBy(i => section?.sort_by_category == true ? Utilities.OnNull(i.category, "").ToUpper() : (i.product == null || i.product.Length < 1) ? "" : i.product.Substring(0, 1).ToUpper())
					.Select(g => new Grouping<string, InventoryItemModel>(g.Key, g)));
		}

		/// <summary>
		/// The new section holds the same questions list object, so changes to either list show in
		/// both.
		/// </summary>
		public SectionModel AsSection()
		{
			return new SectionModel
			{
				name = "Inventory",
				type = "inventory",
				questions = this.questions,
			};
		}
	}

}
