/*
 * Builds a JavaScript source fragment from survey answers. It declares four empty object maps and
 * fills them with answer values and labels keyed by answer key. The list-level AsJs methods group
 * answers by key. A group of one goes through the single-answer AsJs, which can emit a plain
 * string. A larger group goes through AsJS, which merges and dedupes values into an array. A
 * second pass repeats this only for answers whose product_id equals the target id, writing into
 * product_answer instead of answer. Every key, value and label passes through CleanForJs before it
 * is placed inside single-quoted JS literals.
 */
using Survey.Helper;
using Survey.TransitionLogic;
using Survey.TransitionLogic.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Survey.TransitionLogic.Helpers
{
    public static class AnswerHelpers
    {
        /// <summary>
        /// This overload sends null shim targets to the per-answer methods, so every label line
        /// comes out as `answer_label['k'] = [''];`.
        /// </summary>
        public static string AsJs(this List<ITransitionAnswer> answers, string inventory_product_target_id = null)
        {
            // The four declarations come first, so the later `answer['k'] = ...` assignments index
            // objects that already exist.
            var s = new System.Text.StringBuilder("answer = {};\n ");
            s.AppendLine("answer_label = {};");
            s.AppendLine("product_answer = {};");
            s.AppendLine("product_answer_label = {};");

            // Null entries are dropped here, so the `x.key` and `x.product_id` lambdas below never
            // dereference null.
            var validAnswers = answers.AsNotNull().Where(x => x != null);

            foreach (var answerGroup in validAnswers.GroupBy(x => x.key))
            {
                // Example: two answers keyed "q1" with values ["a"] and ["a","b"] fall to the else
                // branch and yield `answer['q1'] = ['a', 'b'];`.
                if (answerGroup.Count() == 1)
                {
                    var outputString = answerGroup.First().AsJs();
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
                else
                {
                    var outputString = answerGroup.AsJS();
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
            }

            // Uses plain equality, so with a null target id this pass picks the answers whose
            // product_id is also null.
            foreach (var answerGroup in validAnswers.Where(x => x.product_id == inventory_product_target_id).GroupBy(x => x.key))
            {
                if (answerGroup.Count() == 1)
                {
                    var outputString = answerGroup.First().AsJs(null, "product_answer");
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
                else
                {
                    var outputString = answerGroup.AsJS(null, "product_answer");
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
            }

            return s.ToString();
        }
        /// <summary>
        /// Merges every answer sharing one key into one array assignment, even when there is only
        /// one value. It returns empty for a null or empty key, or when there are no values, so the
        /// caller appends nothing for that group.
        /// </summary>
        public static string AsJS(this IGrouping<string, ITransitionAnswer> answerGroup, List<IShimTarget> shim_targets = null, string js_variable_prefix = "answer")
        {
            if (answerGroup == null || string.IsNullOrEmpty(answerGroup.Key))
            {
                return string.Empty;
            }

            // Distinct runs after cleaning, so "it's" and "its" collapse into the single value
            // "its".
            var values = answerGroup.SelectMany(x => x.values.AsNotNull()).Select(x => x.CleanForJs()).Distinct().ToList();
            if (!values.HasItems())
            {
                return string.Empty;
            }
            var answerLabels = new List<string>();
            // Labels come from the first shim target whose key equals the group key. A value with
            // no matching choice adds no label, so the label array can be shorter than the value
            // array and its positions need not line up with it.
            if(shim_targets.HasItems() && shim_targets.Any(x => x.key == answerGroup.Key))
            {
                var target = shim_targets.FirstOrDefault(x => x.key == answerGroup.Key);
                foreach(var v in values)
                {
                    // The lookup compares the cleaned value, so a choice value that still contains
                    // quotes or control characters never matches.
                    if(target.answer_choices.Any(y => y.value == v))
                    {
                        answerLabels.Add(target.answer_choices.FirstOrDefault(x => x.value == v).label.CleanForJs());
                    }
                }
            }

            // Joining with `', '` inside `['` and `']` turns values a, b into `['a', 'b']`.
            var answerValueString = string.Format("['{0}']", string.Join("', '", values));

            var answerLabelString = string.Format("['{0}']",string.Join("', '", answerLabels));

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            var groupKey = answerGroup.Key.CleanForJs();
            // Placeholder order is {2} prefix, {0} key, {1} value; with prefix "product_answer"
            // the next line writes to product_answer_label.
            s.Append(string.Format("{2}['{0}'] = {1}; \n", groupKey, answerValueString, js_variable_prefix));
            s.Append(string.Format("{2}_label['{0}'] = {1}; \n", groupKey, answerLabelString, js_variable_prefix));

            return s.ToString();
        }

        /// <summary>
        /// Emits the assignments for one answer. Unlike the group path it does not dedupe, so
        /// repeated values stay repeated.
        /// </summary>
        public static string AsJs(this ITransitionAnswer answer, List<IShimTarget> shimTargets = null, string js_variable_prefix = "answer")
        {
            if (answer == null || string.IsNullOrEmpty(answer.key))
            {
                return string.Empty;
            }

            var values = answer.values.AsNotNull().Select(x => x.CleanForJs()).ToList();
            
            if (!values.HasItems())
            {
                return string.Empty;
            }
            var answerLabels = new List<string>();
            if (shimTargets.HasItems() && shimTargets.Any(x => x.key == answer.key))
            {
                var target = shimTargets.FirstOrDefault(x => x.key == answer.key);
                foreach (var v in values)
                {
                    if (target.answer_choices.Any(y => y.value == v))
                    {
                        answerLabels.Add(target.answer_choices.FirstOrDefault(x => x.value == v).label.CleanForJs());
                    }
                }
            }


            var answerValueString = string.Empty;
            // An array is emitted when the answer is flagged multiple or holds several values.
            // Otherwise the sole value becomes a string: values ["yes"] with is_multiple false
            // gives `answer['k'] = 'yes';`.
            if(answer.is_multiple || values.Count > 1)
            {
                answerValueString = string.Format("['{0}']", string.Join("', '", values));
            }
            else
            {
                answerValueString = string.Format("'{0}'", values[0]);
            }

            var answerLabelString = string.Format("['{0}']", string.Join("', '", answerLabels));
            



            System.Text.StringBuilder s = new System.Text.StringBuilder();
            var answerKey = answer.key.CleanForJs();
            s.Append(string.Format("{2}['{0}'] = {1}; \n", answerKey, answerValueString,js_variable_prefix));
            s.Append(string.Format("{2}_label['{0}'] = {1}; \n", answerKey, answerLabelString, js_variable_prefix));

            return s.ToString();
        }

        /// <summary>
        /// This overload matches the one above, except shimTargets is forwarded to both passes so
        /// label arrays can be filled.
        /// </summary>
        public static string AsJs(this List<ITransitionAnswer> answers, List<IShimTarget> shimTargets, string inventory_product_target_id = null)
        {
            var s = new System.Text.StringBuilder("answer = {};\n ");
            s.AppendLine("answer_label = {};");
            s.AppendLine("product_answer = {};");
            s.AppendLine("product_answer_label = {};");
            var validAnswers = answers.AsNotNull().Where(x => x != null);

            foreach (var answerGroup in validAnswers.GroupBy(x => x.key))
            {
                if (answerGroup.Count() == 1)
                {
                    var outputString= answerGroup.First().AsJs(shimTargets);
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
                else
                {
                    var outputString = answerGroup.AsJS(shimTargets);
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
            }

            foreach (var answerGroup in validAnswers.Where(x => x.product_id == inventory_product_target_id).GroupBy(x => x.key))
            {
                if (answerGroup.Count() == 1)
                {
                    var outputString = answerGroup.First().AsJs(shimTargets, "product_answer");
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
                else
                {
                    var outputString = answerGroup.AsJS(shimTargets, "product_answer");
                    if (!string.IsNullOrEmpty(outputString))
                    {
                        s.Append(outputString + " \n ");
                    }
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Strips characters rather than escaping them. It removes single and double quotes,
        /// backslash, backspace, tab, form feed, carriage return and newline, so "O'Brien\n"
        /// becomes "OBrien". Null or empty input gives an empty string.
        /// </summary>
        public static string CleanForJs(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            else
            {
                return s.Replace("'", "").Replace("\"", "").Replace("\b", "").Replace("\t", "").Replace("\f", "").Replace("\r", "")
                    .Replace("\n", "").Replace(@"\", "");
            }
        }
    }
}
