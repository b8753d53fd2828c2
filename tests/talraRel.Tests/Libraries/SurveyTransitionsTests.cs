/*
 * Exercises Survey.TransitionLogic's rule evaluation through small local implementations of its
 * interfaces. Shows builds a two-target graph whose only edge carries the rule under test and
 * reports whether the destination becomes active. Filter runs FilterItems over three fixed items
 * with q answered 'a' and visit number 2. Further tests cover choosing inventory templates by
 * brand, store identifier and store number, and summing reward cents through a recording
 * JavaScript engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Survey.TransitionLogic;
using Xunit;

namespace talraRel.Tests
{
    public class SurveyTransitionsTests
    {
        /// <summary>
        /// Bare property bags for the library's interfaces; only Target gets a default, an empty
        /// transition list, so targets without edges need no setup.
        /// </summary>
        class Transition : ITransition { public string rule { get; set; } public string destination { get; set; } public string compiled_logic { get; set; } }
        class Target : IValueTarget
        {
            public string key { get; set; }
            public int reward_cents { get; set; }
            public List<ITransition> active_transitions { get; set; } = new List<ITransition>();
        }
        class Answer : ITransitionAnswer { public string key { get; set; } public string[] values { get; set; } public bool is_multiple { get; set; } public string product_id { get; set; } }
        class Attribute : ITransitionAttribute { public string key { get; set; } public string value { get; set; } }
        class Choice : ITransitionValue { public string value { get; set; } public string label { get; set; } }
        class Provider : ITransitionValueProvider { public string key { get; set; } public List<ITransitionValue> transition_choices { get; set; } }
        class Item : IFilterTarget { public string product { get; set; } public string product_id { get; set; } public string category { get; set; } }
        class Inventory : IInventoryFilterItem { public string _id { get; set; } public string store_identifier { get; set; } public int store_number { get; set; } public string brand { get; set; } }
        /// <summary>
        /// Records the last logic passed to Evaluate and returns the preset results; the callback
        /// overloads throw, so passing tests show only Evaluate is used.
        /// </summary>
        class Engine : IJavascriptEngine
        {
            public string[] results; public string logic;
            public List<string> Evaluate(string globals, string logic) { this.logic = logic; return results.ToList(); }
            public void EvaluateCallback(string globals, string logic, Action<List<string>> results) => throw new NotSupportedException();
            public void EvaluateCallback(string globals, string logic, Action<List<string>> results, bool excludeEmpty, char delimeter) => throw new NotSupportedException();
        }

        static Provider P(string key, params string[] values) => new Provider { key = key, transition_choices = values.Select(v => new Choice { value = v, label = v.ToUpper() }).ToList<ITransitionValue>() };
        static Answer A(string key, params string[] values) => new Answer { key = key, values = values };

        /// <summary>
        /// q offers choices a and b, and m offers x and y; these are the only questions a rule can
        /// check against.
        /// </summary>
        static readonly List<ITransitionValueProvider> Providers = new List<ITransitionValueProvider> { P("q", "a", "b"), P("m", "x", "y") };
        static readonly List<ITransitionAttribute> Attributes = new List<ITransitionAttribute> { new Attribute { key = SpecialAttributes.AssignmentVisitNumber, value = "2" } };

        // "start" has a transition to "Next" and nothing points to it, so it is always shown.
        static bool Shows(string rule, params Answer[] answers) => Shows(new[] { rule }, Providers, answers);
        static bool Shows(string[] rules, List<ITransitionValueProvider> providers, params Answer[] answers)
        {
            var next = new Target { key = "Next" };
            // The destination is "next" while the key is "Next"; the "true" case passing shows the
            // match ignores case.
            var start = new Target { key = "start", active_transitions = rules.Select(r => new Transition { rule = r, destination = "next" }).ToList<ITransition>() };
            var active = SurveyTransitions.FindActiveTargets(new List<ITransitionTarget> { start, next }, providers, answers.ToList<ITransitionAnswer>(), Attributes);
            Assert.Contains(start, active);
            return active.Contains(next);
        }

        [Fact]
        public void FindActiveTargets_shows_a_target_when_its_rule_passes()
        {
            Assert.True(Shows("true"));
            Assert.True(Shows("answer.q is 'a'", A("q", "a")));
            Assert.False(Shows("answer.q is 'a'", A("q", "b")));
        }

        [Fact]
        public void Is_not_needs_some_other_choice_of_the_question()
        {
            // Passes only when the answer holds another of q's own choices and not 'a': b passes,
            // a plus b fails, and z fails because q offers no z.
            Assert.True(Shows("answer.q is not 'a'", A("q", "b")));
            Assert.False(Shows("answer.q is not 'a'", A("q", "a", "b")));
            Assert.False(Shows("answer.q is not 'a'", A("q", "z")));
        }

        [Fact]
        public void In_looks_for_the_value_among_the_answers()
        {
            Assert.True(Shows("'y' in answer.m", A("m", "x", "y")));
            Assert.False(Shows("'y' in answer.m", A("m", "x")));
        }

        [Fact]
        public void Question_mark_means_answered_at_all()
        {
            var unanswered = new Answer { key = "m" };
            Assert.True(Shows("answer.m?", A("m", "x")));
            Assert.False(Shows("answer.m?", unanswered));
            // The answer's values start null and are empty after the call, so the call leaves an
            // empty array in place of null.
            Assert.Empty(unanswered.values);
        }

        [Fact]
        public void Missing_answer_or_question_fails_the_rule()
        {
            // The first fails because q has no answer; the second because z, though answered, is a
            // question of no provider.
            Assert.False(Shows("answer.q is 'a'", A("m", "x")));
            Assert.False(Shows("answer.z is 'a'", A("z", "a")));
        }

        [Fact]
        public void Attributes_compare_by_exact_value()
        {
            Assert.True(Shows("[visit_number] is '2'"));
            Assert.False(Shows("[visit_number] is not '2'"));
            Assert.True(Shows("[visit_number] is not '3'"));
        }

        [Fact]
        public void Conditions_join_with_and_or_in_symbols_or_words()
        {
            var q = A("q", "a");
            Assert.False(Shows("answer.q is 'a' && [visit_number] is '3'", q));
            Assert.True(Shows("answer.q is 'a' and [visit_number] is '2'", q));
            Assert.True(Shows("answer.q is 'b' || [visit_number] is '2'", q));
            Assert.False(Shows("answer.q is 'b' or [visit_number] is '3'", q));
            // With q = a this is false && true || true; passing rules out reading it as b && (true
            // || a).
            Assert.True(Shows("answer.q is 'b' && true || answer.q is 'a'", q));
        }

        [Fact]
        public void Any_passing_transition_or_a_failing_evaluation_shows_the_target()
        {
            Assert.True(Shows(new[] { "answer.q is 'b'", "answer.q is 'a'" }, Providers, A("q", "a")));
            // The first passes through its second transition alone; with null providers the rule
            // cannot be evaluated, and the target is shown anyway.
            Assert.True(Shows(new[] { "answer.q is 'b'" }, null, A("q", "a")));
        }

        /// <summary>
        /// Two drinks and one snack; filters match products by this name, since product_id stays
        /// unset.
        /// </summary>
        static readonly Item Cola = new Item { product = "cola", category = "drinks" }, Water = new Item { product = "water", category = "drinks" }, Chips = new Item { product = "chips", category = "snacks" };

        static List<IFilterTarget> Filter(params FilterModel[] filters) =>
            SurveyTransitions.FilterItems(filters.ToList(), new List<IFilterTarget> { Cola, Water, Chips }, Providers, new List<ITransitionAnswer> { A("q", "a") }, Attributes);

        static FilterModel F(string rule, string logic = null, string[] products = null, string[] categories = null) =>
            new FilterModel { rule = rule, logic = logic, products = products?.ToList(), product_categories = categories?.ToList() };

        [Fact]
        public void FilterItems_keeps_only_what_a_passing_show_adds()
        {
            // Null filters keep every item, even with null answers and attributes.
            Assert.Equal(new IFilterTarget[] { Cola, Water, Chips }, SurveyTransitions.FilterItems(null, new List<IFilterTarget> { Cola, Water, Chips }, Providers, null, null));
            // Cola is added unconditionally and chips by a passing condition on snacks; water's
            // condition fails, so it stays out, and the result keeps the item list's order.
            Assert.Equal(new IFilterTarget[] { Cola, Chips }, Filter(F("show", products: new[] { "cola" }), F("show", "answer.q is 'a'", categories: new[] { "snacks" }), F("show", "answer.q is 'b'", new[] { "water" })));
            // Cola, named by both shows, appears once.
            Assert.Equal(new IFilterTarget[] { Cola, Water }, Filter(F("show", categories: new[] { "drinks" }), F("show", products: new[] { "cola" })));
        }

        [Fact]
        public void Only_show_narrows_to_its_products()
        {
            // The show selects all three, then only_show keeps water alone; its snacks category
            // does not keep chips.
            Assert.Equal(new IFilterTarget[] { Water }, Filter(F("show", categories: new[] { "drinks", "snacks" }), F("only_show", products: new[] { "water" }, categories: new[] { "snacks" })));
        }

        [Fact]
        public void Dont_show_runs_last_and_removes_by_product_or_category()
        {
            // dont_show is listed first yet applied after the show, removing cola by product and
            // chips by category.
            Assert.Equal(new IFilterTarget[] { Water }, Filter(F("dont_show", products: new[] { "cola" }, categories: new[] { "snacks" }), F("show", categories: new[] { "drinks", "snacks" })));
            // A dont_show whose condition fails removes nothing.
            Assert.Equal(3, Filter(F("dont_show", "answer.q is 'b'", new[] { "cola" }), F("show", categories: new[] { "drinks", "snacks" })).Count);
        }

        [Fact]
        public void FilterInventoryTemplate_takes_the_most_specific_tier()
        {
            Inventory I(string brand, string id, int number) => new Inventory { brand = brand, store_identifier = id, store_number = number };
            // Each item fills a different mix of brand, store identifier and store number; brand
            // and identifier compare ignoring case.
            var brandId = I("Acme", "S-9", 9); var otherId = I("Other", "s-9", 0); var brandNumber = I("acme", null, 7);
            var number = I(null, null, 8); var brand = I("Acme", null, 0); var generic = I(null, null, 0);
            var items = new List<IInventoryFilterItem> { brandId, otherId, brandNumber, number, brand, generic };
            List<IInventoryFilterItem> For(string b, string id, int n) => SurveyTransitions.FilterInventoryTemplate(items, I(b, id, n));

            // Brand plus identifier picks brandId alone; an unknown brand with S-9 falls back to
            // both items with that identifier.
            Assert.Equal(new[] { brandId }, For("ACME", "s-9", 0));
            Assert.Equal(new[] { brandId, otherId }, For("Zed", "S-9", 0));
            // Brand plus number finds brandNumber; a number with no identifier match finds the
            // item holding only that number.
            Assert.Equal(new[] { brandNumber }, For("Acme", null, 7));
            Assert.Equal(new[] { number }, For("Zed", "S-1", 8));
            // Brand alone finds the item with that brand and no identifier or number; an unknown
            // brand leaves the item with none of the three, and null items give null.
            Assert.Equal(new[] { brand }, For("Acme", null, 5));
            Assert.Equal(new[] { brand }, For("ACME", null, 5));
            Assert.Equal(new[] { generic }, For("Zed", null, 5));
            Assert.Null(SurveyTransitions.FilterInventoryTemplate(null, brand));
        }

        [Fact]
        public void FindActiveCentValue_adds_active_rewards_to_the_base_and_floors_at_zero()
        {
            // root, worth 50, holds all three transitions; bonus and late use compiled_logic,
            // draft only a rule.
            var bonus = new Target { key = "bonus", reward_cents = 100 };
            var late = new Target { key = "late", reward_cents = 1000 };
            var draft = new Target { key = "draft", reward_cents = 7 };
            var root = new Target { key = "root", reward_cents = 50, active_transitions = new List<ITransition> {
                new Transition { destination = "bonus", compiled_logic = "[visit_number] == '2' ? 'bonus' : ''" },
                new Transition { destination = "late", compiled_logic = "answer['q'] == 'b' ? 'late' : ''" },
                new Transition { destination = "draft", rule = "answer.q is 'b'" } } };
            var targets = new List<IValueTarget> { root, bonus, late, draft };
            // The engine reports only "bonus", so late's 1000 is not added.
            var engine = new Engine { results = new[] { "bonus" } };

            // 25 base + 50 root + 100 bonus + 7 draft = 182.
            Assert.Equal(25 + 50 + 100 + 7, SurveyTransitions.FindActiveCentValue(25, engine, targets, new List<ITransitionAnswer> { A("q", "a") }, Attributes));
            // The attribute reference is replaced by its quoted value, and each compiled
            // expression is wrapped in results.push before evaluation.
            Assert.Contains("results.push('2' == '2' ? 'bonus' : '')", engine.logic);
            // A base negative enough to pull the total below zero gives 0, even with null answers.
            Assert.Equal(0, SurveyTransitions.FindActiveCentValue(-500, engine, targets, null, Attributes));
        }
    }
}
