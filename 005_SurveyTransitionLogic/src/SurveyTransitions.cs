/*
 * Decides which survey items are active or shown from a respondent's answers and attributes, by
 * two routes: RuleSet objects evaluated in C#, or compiled logic strings joined into one
 * JavaScript function and run through an IJavascriptEngine. Each JavaScript route builds a script
 * that pushes every expression's result into a results array, wraps each expression so one thrown
 * error does not stop the rest, then matches the returned strings against target keys, products or
 * product ids. Callback variants hand their result over from inside the engine's callback instead
 * of returning it. FilterInventoryTemplate stands apart, picking inventory templates through
 * progressively looser store and brand matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Survey.Helper;
using Survey.TransitionLogic.Helpers;

namespace Survey.TransitionLogic {
    public static class SurveyTransitions {
        /// <summary>
        /// Builds the result from "show" rules: matching targets are added to removedValues, which
        /// is what gets returned, while "dont_show" and "only_show" rules prune that list. Rules
        /// run in the order set by FilterModel.RuleComparer, so a prune only removes what earlier
        /// "show" rules already added. With no filters every target comes back; with filters but no
        /// passing "show" rule the result is empty.
        /// </summary>
        public static List<IFilterTarget> FilterItems(List<FilterModel> filters, List<IFilterTarget> targets, List<ITransitionValueProvider> valueProviders, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes) {
            var returnValue = new List<IFilterTarget>();
            returnValue.AddRange(targets);

            if (!filters.HasItems()) {
                return returnValue;
            }
         
            var removedValues = new List<IFilterTarget>();
            foreach (var filter in filters.OrderBy(x => x.rule, new FilterModel.RuleComparer())) {
                // A filter with no logic text has no RuleSet and counts as passing
                // unconditionally.
                var ruleSet = String.IsNullOrEmpty(filter.logic) ? null : new RuleSet(filter.logic);
                if (ruleSet == null || ruleSet.RunAgainst(valueProviders, answers, attributes)) {
                    if (filter.rule == "dont_show") {
                        // Removes an accumulated target if either its product or its category is
                        // listed on the filter.
                        removedValues.RemoveAll(item => filter.products.AsNotNull().Contains(item.product) || filter.product_categories.AsNotNull().Contains(item.category));
                    } else if (filter.rule == "only_show") {
                        // Keeps only accumulated targets whose product is listed; categories play
                        // no part here.
                        removedValues.RemoveAll(item => filter.products.AsNotNull().Contains(item.product) == false);
                    } else if (filter.rule == "show") {
                        // A target matched by several "show" rules is added several times; the
                        // Distinct on return collapses these.
                        removedValues.AddRange(returnValue.Where(x => filter.products.AsNotNull().Contains(x.product) || filter.product_categories.AsNotNull().Contains(x.category)));
                    }
                }
            }
                return removedValues.Distinct().ToList();
        }

        /// <summary>
        /// Asynchronous product filter that only looks at "show" filters carrying compiled
        /// JavaScript, and passes the chosen targets to callback once the engine answers.
        /// </summary>
        public static void FilterItemsCallback(IJavascriptEngine engine, List<FilterModel> filters, List<IFilterTarget> targets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes, Action<List<IFilterTarget>> callback) {
            List<IFilterTarget> activeTargets = new List<IFilterTarget>();
            activeTargets.AddRange(targets);

            // When there are no filters and callback is null, execution falls through and the
            // engine still runs.
            if (!filters.HasItems() && callback != null) {
                callback(activeTargets);
                return;
            }

            List<IFilterTarget> filteredTargets = new List<IFilterTarget>();
            List<FilterModel> logicFilters = new List<FilterModel>();
            bool id_logic = false;
            // If any "show" filter has compiled_logic_id, only such filters are evaluated and
            // results are matched on product_id; otherwise compiled_logic is used and results are
            // matched on product. The two kinds are never mixed in one run.
            if (filters.Any(x => !string.IsNullOrEmpty(x.compiled_logic_id) && x.rule == "show")) {
                id_logic = true;
                logicFilters = filters.Where(x => !string.IsNullOrEmpty(x.compiled_logic_id) && x.rule == "show").ToList();
            } else {
                logicFilters = filters.Where(x => !string.IsNullOrEmpty(x.compiled_logic) && x.rule == "show").ToList();
            }

            var js = answers.AsJs();
            var builder = new System.Text.StringBuilder("(function(){ results = []; \n ");
            foreach (var filter in logicFilters) {
                string comp_logic = id_logic ?
                    AttributeHelpers.ReplaceAttributes(filter.compiled_logic_id, attributes) :
                    AttributeHelpers.ReplaceAttributes(filter.compiled_logic, attributes);
                // Each expression runs in its own function so an error yields an empty array
                // instead of aborting the script; results are joined with commas into one string.
                builder.AppendLine("results.push((function(){ try {return " + comp_logic + ";} catch (err) {return [];}}).call(this));");
            }
            builder.AppendLine("return results.join(',');");
            builder.AppendLine("}).call(this);");

            engine.EvaluateCallback(js, builder.ToString(), (List<string> results) => {

                if (results.HasItems()) {

                    if (id_logic) {
                        // Matching is exact, case-sensitive string equality against the engine's
                        // returned pieces.
                        filteredTargets.AddRange(activeTargets.Where(x => results.AsNotNull().Contains(x.product_id)));
                    } else {
                        filteredTargets.AddRange(activeTargets.Where(x => results.AsNotNull().Contains(x.product)));
                    }
                }
                // When nothing matched, including when the engine returned nothing, every target
                // is passed on, so logic that selects nothing shows everything.
                if (filteredTargets.HasItems() == false) {
                    filteredTargets = activeTargets;
                }

                if (callback != null) {
                    callback(filteredTargets.Distinct().ToList());
                }
            });
        }

        /// <summary>
        /// Returns the templates from the first tier that has any match, comparing brand and
        /// store_identifier case-insensitively with null treated as empty text. For example, a
        /// target with brand "north", store_number 12 and no store_identifier skips the first two
        /// tiers and takes items with brand "NORTH" and store_number 12 if any exist. Returns null
        /// if either argument is null; the final tier may yield an empty list.
        /// </summary>
        public static List<IInventoryFilterItem> FilterInventoryTemplate(List<IInventoryFilterItem> items, IInventoryFilterItem target) {
            if (items == null || target == null) {
                return null;
            }

            //Try and do exact matches first
            List<IInventoryFilterItem> matchedValues;

            //Look for the brand/store_identifier
            if (!string.IsNullOrEmpty(target.store_identifier) && (items.Any(x => (x.brand ?? "").ToLower() == (target.brand ?? "").ToLower() && (x.store_identifier ?? "").ToLower() == (target.store_identifier ?? "").ToLower()))) {
                matchedValues = items.Where(x => (x.brand ?? "").ToLower() == (target.brand ?? "").ToLower() && (x.store_identifier ?? "").ToLower() == (target.store_identifier ?? "").ToLower()).ToList();

            //Look for matching store_identifier instead of brand/storenumber
            } else if (!string.IsNullOrEmpty(target.store_identifier) && (items.Any(x => (x.store_identifier ?? "").ToLower() == (target.store_identifier ?? "").ToLower()))) {
                // A store_identifier match alone wins over every brand or store_number match.
                matchedValues = items.Where(x => (x.store_identifier ?? "").ToLower() == (target.store_identifier ?? "").ToLower()).ToList();

            //Look for the brand/store_number
            } else if (items.Any(x => (x.brand ?? "").ToLower() == (target.brand ?? "").ToLower() && x.store_number == target.store_number && !string.IsNullOrEmpty(x.brand))) {
                matchedValues = items.Where(x => (x.brand??"").ToLower() == (target.brand??"").ToLower() && x.store_number == target.store_number && !string.IsNullOrEmpty(x.brand)).ToList();

            //Look for just the store number
            } else if (items.Any(x => x.store_number != 0 && x.store_number == target.store_number && string.IsNullOrEmpty(x.brand))) {
                // Store-number-only templates must have no brand and a nonzero number, so a target
                // with store_number 0 cannot match this tier.
                matchedValues = items.Where(x => x.store_number != 0 && x.store_number == target.store_number && string.IsNullOrEmpty(x.brand)).ToList();

            //Look for the top-level brand template
            } else if (items.Any(x => x.store_number == 0 && string.IsNullOrEmpty(x.brand) == false && x.brand.ToLower() == (target.brand ?? "").ToLower())) {
                // Brand-wide templates are those with store_number 0 and a non-empty brand.
                matchedValues = items.Where(x => x.store_number == 0 && string.IsNullOrEmpty(x.brand) == false && x.brand.ToLower() == (target.brand ?? "").ToLower()).ToList();
            } else {
                // Fallback to the generic templates: store_number 0 and no brand.
                matchedValues = items.Where(x => x.store_number == 0 && string.IsNullOrEmpty(x.brand)).ToList();
            }
            return matchedValues;
        }

        /// <summary>
        /// Synchronous sum of reward_cents over the value targets that are active, plus the base
        /// amount, never below zero. For example base 100 with active rewards 50 and -200 gives
        /// -50, which is returned as 0.
        /// </summary>
        public static int FindActiveCentValue(int baseValueCents, IJavascriptEngine engine, List<IValueTarget> valueTargets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes) {
            //Get a list of all the sectionTargets as the base class
            List<ITransitionTarget> targets = valueTargets.AsNotNull().Cast<ITransitionTarget>().ToList();

            //Look for any logic that was triggered (because if an item is "Deleted" that's a crucial part of the logic and is somewhat counter-intuitive)
            var activeTargets = FindActiveTargets(engine, targets, answers, attributes);

            //Sum the total value of the active value targetps
            var activeTargetKeys = activeTargets.Select(x => x.key).ToList();
            // Active targets are matched back by key, so value targets sharing a key all count
            // toward the sum.
            var totalValueCents = valueTargets.AsNotNull().Where(x => x != null && activeTargetKeys.Contains(x.key)).Sum(x => x.reward_cents);

            //Add the flash val and return
            totalValueCents += baseValueCents;
            return Math.Max(totalValueCents, 0);
        }

        /// <summary>
        /// Asynchronous counterpart of FindActiveCentValue; the total reaches callback only after
        /// the engine answers, and nothing is reported if callback is null.
        /// </summary>
        public static void FindActiveValueCentsCallback(int baseValueCents, IJavascriptEngine engine, List<IValueTarget> valueTargets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes, Action<int> callback) {
            //Get a list of all the sectionTargets as the base class
            List<ITransitionTarget> targets = valueTargets.AsNotNull().Cast<ITransitionTarget>().ToList();

            //Look for any logic that was triggered (because if an item is "Deleted" that's a crucial part of the logic and is somewhat counter-intuitive)
            FindActiveTargetsCallback(
            engine
            , targets
            , answers
            , attributes
            , (activeTargets) => {

                //Sum the total value of the active value targetps
                var activeTargetKeys = activeTargets.Select(x => x.key).ToList();
                // valueTargets is read when the engine answers, not when this method is called.
                var totalValueCents = valueTargets.AsNotNull().Where(x => x != null && activeTargetKeys.Contains(x.key)).Sum(x => x.reward_cents);

                //Add the flash val and return
                totalValueCents = totalValueCents + baseValueCents;
                totalValueCents = Math.Max(totalValueCents, 0);
                if (callback != null) {
                    callback(totalValueCents);
                }
                return;

            });
        }

        /// <summary>
        /// A target is active if no transition with compiled logic points at it, or if the bulk
        /// script returns its key. Matching against keys is case-sensitive, so a transition's
        /// compiled logic has to evaluate to the exact key of the target it activates.
        /// </summary>
        public static List<ITransitionTarget> FindActiveTargets(IJavascriptEngine engine, List<ITransitionTarget> targets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes, string inventory_product_target_id = null) {
            List<ITransitionTarget> activeTargets = SurveyTransitions.NoTransitionTargets(targets);

            //Prep a javascript expression for all the answers
            var js = answers.AsJs(inventory_product_target_id);

            //Get a list of all the active transitions
            var builder = GetBulkLogic(targets, attributes);

            // The engine returns the script's output as a list of strings; an empty or missing
            // list leaves only the targets without transitions.
            var results = engine.Evaluate(js, builder.ToString());
            if (results.HasItems()) {
                var valid = targets.Where(x => results.Contains(x.key)).ToList();
                activeTargets.AddRange(valid);
            }

            //Return the distinct sections
            activeTargets = activeTargets.Distinct(new TransitionTargetComparer()).ToList();
            return activeTargets;
        }

        /// <summary>
        /// Same selection as the synchronous FindActiveTargets, but the list is built and passed on
        /// inside the engine callback, and the JavaScript built from answers can include the given
        /// inventory product target id.
        /// </summary>
        public static void FindActiveTargetsCallback(IJavascriptEngine engine, List<ITransitionTarget> targets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes, string inventory_product_target_id, Action<List<ITransitionTarget>> callback) {
            List<ITransitionTarget> activeTargets = SurveyTransitions.NoTransitionTargets(targets);

            //Prep a javascript expression for all the answers
            var js = answers.AsJs(inventory_product_target_id);

            //Get a list of all the active transitions
            var builder = GetBulkLogic(targets, attributes);

            //Run the logic and build a list of each active section
            engine.EvaluateCallback(js, builder.ToString(), results => {
                if (results.HasItems()) {
                    var valid = targets.Where(x => results.Contains(x.key)).ToList();
                    activeTargets.AddRange(valid);
                }

                //Return the distinct sections
                activeTargets = activeTargets.Distinct(new TransitionTargetComparer()).ToList();
                if (callback != null) {
                    callback(activeTargets);
                }
                return;
            });
        }

        /// <summary>
        /// Convenience overload with no inventory product target id.
        /// </summary>
        public static void FindActiveTargetsCallback(IJavascriptEngine engine, List<ITransitionTarget> targets, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes, Action<List<ITransitionTarget>> callback) {
            FindActiveTargetsCallback(engine, targets, answers, attributes, null, callback);
        }

        /// <summary>
        /// Evaluates transition rules in C# with RuleSet instead of JavaScript; keys and
        /// destinations are compared case-insensitively here. A target is active if no transition
        /// targets it, if any of its transitions passes, or if evaluating a rule throws.
        /// </summary>
        public static List<ITransitionTarget> FindActiveTargets(List<ITransitionTarget> targets, List<ITransitionValueProvider> valueProviders, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes) {
            if (answers == null) {
                answers = new List<ITransitionAnswer>();
            }

            //Look through the transition for all section logic
            var transitions = targets.AsNotNull().Where(x => x != null && x.active_transitions.HasItems()).SelectMany(x => x.active_transitions);

            //Loop for logic
            List<string> activeSectionKeys = new List<string>();
            foreach (var target in targets) {
                string sectionKey = target.key.ToLower();

                var transitionForSection = transitions.Where(x => x.destination.ToLower() == sectionKey).ToList();
                if (transitionForSection.Count == 0) {
                    activeSectionKeys.Add(sectionKey); //No transition skips
                } else {
                    try {
                        // One exception stops the remaining transitions for this target, but the
                        // catch below marks the target active anyway.
                        foreach (var transition in transitionForSection) {
                            RuleSet ruleSet = new RuleSet(transition.rule);
                            if (ruleSet.RunAgainst(valueProviders, answers, attributes)) {
                                activeSectionKeys.Add(sectionKey);
                            }
                        }
                    } catch {
                        //Could not run against these answers/value providers so just show it
                        activeSectionKeys.Add(sectionKey);
                    }
                }
            }

            // Output keeps the order of the targets list, and two targets whose keys differ only
            // by case are both returned.
            activeSectionKeys = activeSectionKeys.Distinct().ToList();
            var sections = targets.Where(x => activeSectionKeys.Contains(x.key.ToLower())).ToList();
            return sections;
        }

        #region Private Helpers
        /// <summary>
        /// Returns targets that no compiled transition points at; destination and key are compared
        /// case-sensitively. A target whose only incoming transitions have empty compiled_logic is
        /// therefore treated as transition-free and always active.
        /// </summary>
        static List<ITransitionTarget> NoTransitionTargets(List<ITransitionTarget> targets) {
            List<ITransitionTarget> activeTargets = new List<ITransitionTarget>();
            targets = targets.AsNotNull().ToList();

            //Look for those that do NOT have transitions
            //Note: Items without transitions are automatically active
            var activeTransitions = ActiveTransitions(targets);
            var targetKeysWithTransitions = activeTransitions.Select(x => x.destination).ToList();
            var unactiveTargets = targets.Where(x => targetKeysWithTransitions.Contains(x.key) == false).ToList();
            activeTargets.AddRange(unactiveTargets);
            return activeTargets;
        }
        /// <summary>
        /// Gathers every non-null transition with compiled logic from all non-null targets; this
        /// set drives both NoTransitionTargets and GetBulkLogic.
        /// </summary>
        static List<ITransition> ActiveTransitions(List<ITransitionTarget> targets) {
            return targets.AsNotNull().Where(x => x != null && x.active_transitions.HasItems()).SelectMany(x => x.active_transitions).Where(x => x != null && string.IsNullOrEmpty(x.compiled_logic) == false).ToList();
        }
        /// <summary>
        /// Builds one self-invoking function that pushes each transition's expression result and
        /// returns the array as text, which JavaScript joins with commas. A failing expression
        /// pushes nothing, so the output only lists the results that were produced.
        /// </summary>
        static System.Text.StringBuilder GetBulkLogic(List<ITransitionTarget> targets, List<ITransitionAttribute> attributes) {
            var builder = new System.Text.StringBuilder("(function(){ results = []; \n ");
            foreach (var transition in ActiveTransitions(targets)) {
                // Attribute values are substituted into the logic text before it is inserted into
                // the script.
                string comp_logic = AttributeHelpers.ReplaceAttributes(transition.compiled_logic, attributes);
                builder.AppendLine("try{results.push(" + comp_logic + ");} catch (err) {}");
            }
            builder.AppendLine("return results.toString();");
            builder.AppendLine("}).call(this);");
            return builder;
        }
        #endregion

        /// <summary>
        /// Finds bracketed placeholders in target descriptions, evaluates each as a JavaScript
        /// expression against the answers, and returns a map from placeholder text to its value.
        /// For example "Hi [first name]" yields the key "[first name]", evaluated as the expression
        /// firstname.
        /// </summary>
        public static void EvaluateTargetsCallback(IJavascriptEngine engine, List<IShimTarget> targets, List<ITransitionAnswer> answers, string inventory_product_target_id, Action<Dictionary<string, string>> callback) {
            var js = answers.AsJs(targets, inventory_product_target_id);
            var allItems = targets.AsNotNull().Where(x => string.IsNullOrEmpty(x.description) == false);

            var shims = new List<string>();
            foreach (var item in allItems) {
                try {
                    // The pattern takes a bracketed span with no brackets inside it, so nested
                    // brackets only yield the innermost pair.
                    MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(item.description, @"(\[[^\[\]]*\])");
                    foreach (Match m in mc) {
                        shims.Add(m.Value);
                    }
                } catch { 
                    //Do nothing
                }
            }

            // De-duplicating keeps the dictionary keys unique, so the Add calls below cannot
            // collide.
            shims = shims.Distinct().ToList();

            var builder = new System.Text.StringBuilder("(function(){ results = []; \n ");
            foreach (var shim in shims) {
                // All spaces are removed, including any inside string literals in the expression.
                string comp_logic = shim.Replace("[", "").Replace("]", "").Replace(" ", "");
                // An expression that throws contributes an empty string, so every placeholder
                // still keeps a slot in the output.
                builder.AppendLine("results.push((function(){ try {return " + comp_logic + ";} catch (err) {return '';}}).call(this));");
            }
            // Results are joined with a pipe, matching the '|' separator passed to the engine
            // below.
            builder.AppendLine("return results.join('|');");
            builder.AppendLine("}).call(this);");

            engine.EvaluateCallback(js, builder.ToString(), (results) => {
                Dictionary<string, string> returnValue = new Dictionary<string, string>();
                // Results are paired with placeholders by position; if the number of pieces
                // differs from the number of placeholders, for instance because a value contains a
                // pipe, the dictionary stays empty.
                if (results.HasItems() && results.Count == shims.Count) {
                    for (int i = 0; i < shims.Count; i++) { 
                        returnValue.Add(shims[i], results[i]);
                    }

                }
                if (callback != null) {
                    callback(returnValue);
                }
            }, false, '|');
        }

        /// <summary>
        /// Convenience overload with no inventory product target id.
        /// </summary>
        public static void EvaluateTargetsCallback(IJavascriptEngine engine, List<IShimTarget> targets, List<ITransitionAnswer> answers, Action<Dictionary<string, string>> callback) {
            EvaluateTargetsCallback(engine, targets, answers, null, callback);
        }
    }
}
