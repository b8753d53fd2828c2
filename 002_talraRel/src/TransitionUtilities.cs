/*
 * Drives survey navigation and answer compilation for a SurveyModel. GetNextQuestion returns the
 * first unanswered question in the current section. Once that section is complete, AdvanceSection
 * builds a JavaScript snippet from the compiled answers, the completed section keys and the
 * section's compiled_logic, evaluates it through IWwwHelper.EvalJs and maps the returned key to
 * the next section. Because that evaluation reports through a callback, navigation results are
 * passed to callbacks rather than returned. The CompileAnswers overloads turn questions and
 * inventory items into AnswerModel lists, which feed both the answer hash and the visibility
 * marking in CompileAnswersWithInventoryVisibility.
 */
using Newtonsoft.Json;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
namespace talraRel
{
    public static class TransitionUtilities
    {
        public static void GetNextQuestion(this SurveyModel response, Action<QuestionModel> callback)
        {
            // A current_section_key that matches no section falls back to the first section; with
            // no sections at all the callback receives null.
            SectionModel current_section = response.sections.FirstOrDefault(x => x.key == response.current_section_key);
            if (current_section == null)
            {
                current_section = response.sections.FirstOrDefault();
                if (current_section == null)
                {
                    callback(null);
                    return;
                }
            }

            // The first unanswered question in list order ends navigation here, without running
            // any section logic.
            var unanswered_question = current_section
                                     .questions
                                     .AsNotNull()
                                     .FirstOrDefault(x => !x.isAnswered);

            if (unanswered_question != null)
            {
                callback(unanswered_question);
                return;
            }

            // Reached only when the current section has no unanswered question. The chosen section
            // becomes current and its first question is returned even if already answered; null
            // means no section follows this one.
            AdvanceSection(response, current_section, (SectionModel next_section) =>
            {
                if (next_section != null)
                {
                    response.current_section_key = next_section.key;
                    callback(next_section.questions.AsNotNull().FirstOrDefault());

                }
                else
                {
                    callback(null);
                }
            });
        }


        /// <summary>
        /// Returns a 1-based number: the question's position in the current section plus, for
        /// linear surveys, the question counts of all earlier sections. Example: sections of 3 and
        /// 4 questions, second question of the second section gives 2 + 3 = 5. A question not in
        /// the section has IndexOf -1 and contributes 0 before the offset.
        /// </summary>
        public static int GetQuestionNumer(this QuestionModel question, SurveyModel response)
        {
            SectionModel current_section = response.sections.FirstOrDefault(x => x.key == response.current_section_key);
            if (current_section == null)
            {
                // First throws when there are no sections, whereas GetNextQuestion reports null in
                // that case.
                current_section = response.sections.First();
            }

            int questionIndex = current_section.questions.IndexOf(question) + 1;

            if (response.is_linear)
            {
                // Sections are summed in list order up to the current one; for a non-linear survey
                // the number stays section-local.
                foreach (var section in response.sections)
                {
                    if (section == current_section)
                    {
                        break;
                    }
                    questionIndex += section.questions.Count();
                }
            }

            return questionIndex;
        }

        /// <summary>
        /// Maps the current section's type to a status: no matching section or "normal" gives
        /// "in_progress", "finished" gives "pending", and any other type string is returned as is.
        /// Unlike the methods above, there is no fallback to the first section here.
        /// </summary>
        public static string GetStatus(this SurveyModel response)
        {
            SectionModel current_section = response.sections.FirstOrDefault(x => x.key == response.current_section_key);

            if (current_section == null ||
                current_section.type == "normal") return "in_progress";

            if (current_section.type == "finished") return "pending";

            return current_section.type;
        }

        static void AdvanceSection(SurveyModel response, SectionModel current_section, Action<SectionModel> callback)
        {
            SectionModel next_section = null;

            // Keys of sections that have questions, all of them answered; a section with no
            // questions never counts as complete.
            var complete_sections = response.sections.Where(x => x.questions.HasItems() && x.questions.All(y => y.isAnswered))
                                     .Select(x => x.key);

            // Double quotes become single quotes, so keys ["a","b"] produce the statement
            // completed_sections = ['a','b'];
            string completed_sections = "completed_sections = " + JsonConvert.SerializeObject(complete_sections).Replace("\"", "'") + ";";

            string answerhash = AnswerHash(response);


            // Resolved here on first use because the Android version check below calls into it.
            App.DeviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();


            System.Text.StringBuilder logic = new System.Text.StringBuilder();
            // odds holds a random number in [0, 1) that the section logic can branch on.
            logic.AppendLine("var odds = Math.random();");
            logic.AppendLine(answerhash);
            logic.AppendLine(completed_sections);

            // On Android, when GetVersionNumber reports below 19, the logic is assigned to a
            // variable and returned explicitly; otherwise compiled_logic is appended as a bare
            // statement.
            if (App.IsAndroid && App.DeviceInfo.GetVersionNumber() < 19)
            {
                logic.AppendLine("var response = " + current_section.compiled_logic);
                logic.AppendLine("return response;");
            }
            else
            {
                logic.AppendLine(current_section.compiled_logic + "; ");
            }


            // The script's result is read as a section key. A matching key selects that section;
            // an empty result or an unknown key falls back to the section after the current one in
            // list order, or null when the current section is last. SingleOrDefault throws if two
            // sections share the key.
            DependencyService.Get<IWwwHelper>().EvalJs(logic.ToString(), (result) =>
            {
                if (!String.IsNullOrEmpty(result))
                {
                    next_section = response.sections.SingleOrDefault(x => x.key == result);

                    if (next_section == null)
                    {
                        next_section = response.sections.SkipWhile(x => x.key != current_section.key).Skip(1).FirstOrDefault();
                    }
                }
                else
                {
                    next_section = response.sections.SkipWhile(x => x.key != current_section.key).Skip(1).FirstOrDefault();
                }

                callback(next_section);
            });
        }

        /// <summary>
        /// Builds JavaScript that declares an answer object keyed by question key, with one
        /// assignment for each answer whose value is not null.
        /// </summary>
        static string AnswerHash(SurveyModel response)
        {
            var answers = CompileAnswers(response);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("answer = {};");

            foreach (var answer in answers)
            {
                // The question is found by id across all sections, first match, only to learn
                // whether it is multiple_select; an unmatched id is treated as single-valued.
                var question = response.sections.AsNotNull().SelectMany(x => x.questions.AsNotNull()
                                                            .Where(y => y._id == answer.question_id)).FirstOrDefault();

                bool is_multiple_select = question != null && question.response_type == "multiple_select";
                if (answer.value != null)
                {
                    sb.Append("answer['");
                    sb.Append(answer.question_key);
                    sb.Append("']=");

                    // Array values become a JS array of single-quoted strings, each passed through
                    // CleanForJS first, e.g. ["A","B"] becomes ['A','B'].
                    if (answer.value.GetType() == typeof(Newtonsoft.Json.Linq.JArray) || answer.value is string[])
                    {
                        var items = new List<string>();
                        foreach (object value in (System.Collections.IEnumerable)answer.value)
                        {
                            items.Add("'" + value.ToString().CleanForJS() + "'");
                        }
                        sb.Append("[");
                        sb.Append(String.Join(",", items.ToArray()));
                        sb.Append("];");
                    }
                    else
                    {

                        // A scalar answer to a multiple_select question is wrapped in brackets, so
                        // the script gets an array for that question type either way, e.g. "A"
                        // becomes ['A'].
                        if (is_multiple_select)
                        {
                            sb.Append("[");
                        }

                        sb.Append("'" + answer.value.ToString().CleanForJS() + "'");

                        if (is_multiple_select)
                        {
                            sb.Append("];");
                        }
                    }


                    sb.Append(";");
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one AnswerModel per question, copying location, timing, stock flags and barcode
        /// data, and stamps product_id, product and barcode on every answer. The value is set in
        /// stages, each later stage overriding the earlier: answer text, then selected choices,
        /// then images.
        /// </summary>
        public static List<AnswerModel> CompileAnswers(List<QuestionModel> questions, string product_id = null, string product = null, AnswerModel[] previousAnswers = null, string barcode = null)
            {
                List<AnswerModel> answers = new List<AnswerModel>();
                foreach (QuestionModel question in questions)
                {
                    var answer = new AnswerModel
                    {
                        question_id = question._id,
                        question_key = question.key,
                        last_answered_at = question.last_answered_at,
                        latitude = question.latitude,
                        longitude = question.longitude,
                        geo_accuracy = question.geo_accuracy,
                        product_id = product_id,
                        product = product,
                        disabled_not_carried = question.is_disabled_not_carried,
                        disabled_out_of_stock = question.is_disabled_out_of_stock,
                        barcode_list = question.barcode_list,
                        recognized_text = question.recognized_text,
                        barcode = barcode

                    };

                    // Except for open-ended, free-text and date answers, the value is cut by
                    // GetCleanValue to the part after the last '/'; those three keep their text
                    // whole, since a text such as "yes/no" would otherwise become "no".
                    if (question.response_type != "open_ended_text" &&
                        question.response_type != "free_text" &&
                        question.response_type != "date")
                    {
                        answer.value = GetCleanValue(question.answer);
                    }
                    else
                    {
                        answer.value = question.answer;
                    }

                    if (question.choices.HasItems())
                    {
                        // Exactly one selected choice gives a single value; its optional text is
                        // kept in data only when that choice allows text.
                        if (question.choices.Count(x => x.selected) == 1)
                        {
                            var selected_choice = question.choices.First(x => x.selected);
                            answer.value = selected_choice.value;
                            if (selected_choice.allow_text)
                            {
                                answer.data = new KeyValuePair<string, string>[]{
                        new KeyValuePair<string, string>(selected_choice.value, selected_choice.optional_value)
                    };
                            }
                        }
                        else if (question.choices.Count(x => x.selected) > 1)
                        {
                            // Several selected choices give an array of their values in choice
                            // order, and data collects optional text only from choices that allow
                            // it, staying unset if none do. With no selection the text value set
                            // above remains.
                            var selected_choices = question.choices.Where(x => x.selected);
                            answer.value = selected_choices
                                          .Select(y => y.value)
                                          .ToArray();

                            List<KeyValuePair<string, string>> text_data = new List<KeyValuePair<string, string>>();

                            selected_choices.ForEach(choice =>
                            {
                                if (choice.allow_text)
                                {
                                    text_data.Add(new KeyValuePair<string, string>(choice.value, choice.optional_value));
                                }
                            });

                            if (text_data.HasItems())
                            {
                                answer.data = text_data.ToArray();

                            }

                        }
                    }

                    // Images override any earlier value: each entry is cut to its last path
                    // segment and the whole list becomes the value.
                    if (question.images_list.HasItems())
                    {
                        List<string> images_list_values = new List<string>();
                        foreach (var item in question.images_list.AsNotNull())
                        {
                            images_list_values.Add(GetCleanValue(item));
                        }
                        answer.value = images_list_values.ToArray();
                    }

                    answers.Add(answer);

                }

                // Earlier answers whose question id is not in this list are appended unchanged, so
                // they are carried along rather than dropped.
                var stale_answers = previousAnswers.AsNotNull().Where(a => !questions.Exists(q => q._id == a.question_id));

                foreach (var answer in stale_answers)
                {
                    answers.Add(answer);
                }

                return answers;
            }

        /// <summary>
        /// Collects answered questions from every non-inventory section, then all answers stored on
        /// inventory items. A null section list yields only the inventory answers.
        /// </summary>
        public static List<AnswerModel> CompileAnswers(this SurveyModel response)
        {
            var compiled_questions = response.sections
                ?.Where(x => x.type != "inventory")
                ?.SelectMany(x => x.questions.Where(y => y.isAnswered))
                ?.ToList();

            List<AnswerModel> answers = new List<AnswerModel>();

            if (compiled_questions != null)
            {
                answers = CompileAnswers(compiled_questions);
            }

            // CompileInventory
            if (response.inventory_template != null &&
                response.inventory_template.items != null &&
                response.inventory_template.items.HasItems())
            {
                // Inventory answers are added as the same AnswerModel objects held by the template
                // items, not as copies.
                var inventory_answers = response.inventory_template.items.SelectMany(x => x.answers.AsNotNull()).ToList();
                answers.AddRange(inventory_answers);
            }

            return answers;
        }

        /// <summary>
        /// Compiles answers, sets shown_to_user to false on all of them, then to true for answers
        /// in sections currently shown. AnswerModel is a class, so these flags also change on the
        /// answer objects stored in the inventory template.
        /// </summary>
        public static List<AnswerModel> CompileAnswersWithInventoryVisibility(this SurveyModel response)
        {
            List<AnswerModel> answers = response.CompileAnswers();

            foreach (var answer in answers.AsNotNull())
            {
                answer.shown_to_user = false;

}

            if (answers.HasItems() && response.inventory_template != null && response.inventory_template.items != null && response.inventory_template.items.HasItems())
            {

                // Inventory sections are handled per product: only items whose shown_in_sections
                // lists this section take part.
                foreach (var section in response.sections.AsNotNull().Where(x => x.type == "inventory" &&
                                                                            x.is_currently_shown))
                {
                    var visible_section_inventory_items_only = response?.inventory_template?.items?
                                                               .AsNotNull()
                                                               .Where(x => x.shown_in_sections.AsNotNull().Contains(section.key))
                                                               .ToList();
                    

                    var section_filtered_product_ids = visible_section_inventory_items_only
                                                                .AsNotNull()
                                                                .Where(x => x._id.IsValid())
                                                                .Select(x => x._id);
                    var section_question_ids = section.questions.AsNotNull().Select(x => x._id);
                    var visible_section_question_ids = section.visible_questions.AsNotNull().Select(x => x._id);
                    var section_product_questions = section.product_questions ?? new Dictionary<string, List<string>>();

                    if (section_filtered_product_ids.HasItems())
                    {


                        
                        // A product answer is shown when its product is shown in the section, its
                        // question belongs to the section, and either the product's own list in
                        // product_questions contains the question, or the product has no list and
                        // the question is in visible_questions. Example: with product_questions[P]
                        // = [q2], only P's q2 answer is marked, even if q1 is visible.
                        foreach (var product_answer in answers.Where(x => x.product_id.IsValid() && 
                                                         section_filtered_product_ids.Any(y => y.Equals(x.product_id)) &&
                                                         section_question_ids.Contains(x.question_id) && 
                                                         ((!section_product_questions.ContainsKey(x.product_id) && 
                                                           visible_section_question_ids.Contains(x.question_id)) ||
                                                          (section_product_questions.ContainsKey(x.product_id)) && section_product_questions[x.product_id].Contains(x.question_id))

                                                        ))
                        {
                            product_answer.shown_to_user = true;
                        }
                    }
                }
            }

            if (answers.HasItems())
            {
                // In non-inventory sections only the first answer for each visible question is
                // marked; answers from sections not currently shown keep false.
                foreach (var section in response.sections.AsNotNull().Where(x => x.type != "inventory" &&
                                                                            x.is_currently_shown))
                {
                    foreach (var question in section.visible_questions.AsNotNull())
                    {
                        var answer = answers.FirstOrDefault(x => x.question_id == question._id);
                        if (answer != null)
                        {
                            answer.shown_to_user = true;
                        }
                    }
                }
            }

            return answers;
        }


        /// <summary>
        /// Returns the text after the last '/', e.g. "folder/sub/photo.jpg" gives "photo.jpg".
        /// Null, empty or a trailing slash gives an empty string, and text without '/' is returned
        /// as is.
        /// </summary>
        public static string GetCleanValue(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (value.Contains("/"))
            {
                var bits = value.Split('/');
                if (bits.Length > 1)
                {
                    return bits[bits.Length - 1];
                }
            }

            return value;
        }
    }
}
