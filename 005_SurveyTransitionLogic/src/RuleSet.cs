/*
 * Parses a rule expression into terms joined by or/and operators and evaluates it against answers
 * and attributes. The constructor fills Rules with one entry per term, each paired with the
 * operator written after it. RunAgainst sets succeeded on every entry through Run, then
 * EvaluateResults folds those flags from left to right.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using Survey.Helper;

namespace Survey.TransitionLogic
{
	internal class RuleSet
	{
		class RuleResult
		{
			public bool succeeded { get; set; }
			public string rule { get; set; }
			public string proceeding_operator { get; set; }
		}

		private static string[] OrOperators = new[] { " || ", " or " };
		private static string[] AndOperators = new[] { " && ", " and " };
		/// <summary>
		/// Operators include their surrounding spaces, so only space-delimited operators split a
		/// rule, and the word forms match case-sensitively.
		/// </summary>
		private static string[] DEFAULT_OPERATORS = OrOperators.Concat(AndOperators).AsEnumerable().ToArray();

		private List<RuleResult> Rules = new List<RuleResult>();

		public RuleSet(string rule, string[] operators = null)
		{
			if (operators == null)
			{
				operators = DEFAULT_OPERATORS;
			}

			// Wrapping each operator in a capture group makes Regex.Split return the matched
			// operators as well, and the loop keeps only those pieces, giving one entry per
			// operator in text order.
			var regexPattern = new StringBuilder();
			for (var i = 0; i < operators.Count(); i++)
			{
				regexPattern.Append("(" + Regex.Escape(operators[i]) + ")");
				if (i < operators.Count() - 1)
				{
					regexPattern.Append("|");
				}
			}

			var operatorPattern = regexPattern.ToString();

			foreach (var rulePart in Regex.Split(rule, operatorPattern))
			{
				foreach (var @operator in operators)
				{
					if (rulePart == @operator)
					{
						Rules.Add(new RuleResult() { proceeding_operator = @operator });
					}
				}
			}

			// Without groups, the split yields only the terms, so term i lands on the entry for
			// the operator after it, and the last term gets a new entry with a null operator, e.g.
			// "a || b && c" gives (a, ||), (b, &&), (c, null).
			regexPattern = new StringBuilder();
			for (var i = 0; i < operators.Count(); i++)
			{
				regexPattern.Append(Regex.Escape(operators[i]));
				if (i < operators.Count() - 1)
				{
					regexPattern.Append("|");
				}
			}

			operatorPattern = regexPattern.ToString();

			var seperatedRules = Regex.Split(rule, operatorPattern);
			for (var i = 0; i < seperatedRules.Count(); i++)
			{
				if (i >= Rules.Count)
				{
					Rules.Add(new RuleResult());
				}

				Rules[i].rule = seperatedRules[i];
			}
		}

		public bool RunAgainst( List<ITransitionValueProvider> valueProviders, List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes)
		{
			foreach (var rule in Rules)
			{
				rule.succeeded = Run(rule.rule, valueProviders, answers, attributes);
			}

			return EvaluateResults();
		}

		/// <summary>
		/// successfulCaseFound tracks whether the current and-group still holds. A success in a
		/// holding group returns true unless an and follows it. A failure before an or that is not
		/// on the last entry starts a new group, and any other failure clears the flag. For
		/// example, in a &amp;&amp; b || c with a true, b false and c true, a continues, b resets
		/// at ||, and c returns true.
		/// </summary>
		private bool EvaluateResults()
		{
		    var successfulCaseFound = true;
			for (var i = 0; i < Rules.Count; i++)
			{
				var currentRule = Rules[i];
				if (currentRule.succeeded && successfulCaseFound)
				{
					if (!AndOperators.Contains(currentRule.proceeding_operator))
					{
						return true;
					}
				} else if (OrOperators.Contains(currentRule.proceeding_operator) && i < Rules.Count - 1)
				{
					successfulCaseFound = true;
				} else {
					successfulCaseFound = false;
				}
			}
			return successfulCaseFound;
		}

		/// <summary>
		/// Tests one term split on spaces, and an answer condition that is not met falls through to
		/// the attribute check unless the answer or provider is missing.
		/// </summary>
		private static bool Run(string rule, List<ITransitionValueProvider> valueProviders,
            List<ITransitionAnswer> answers, List<ITransitionAttribute> attributes)
		{
			if (rule == "true")
			{
				return true;
			}

			var ruleParts = rule.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
			if (ruleParts.Any(x => x.Contains("answer.")))
			{
				var key = ruleParts.First(x => x.Contains("answer.")).Replace("answer.", "");

				var valueProvider = valueProviders.FirstOrDefault(y => y != null && y.key == key);

				// A trailing ? asks only whether the question was answered, so the provider is
				// looked up again with the ? removed.
				var checkAnswered = key.Contains("?");
				if (checkAnswered)
				{
					key = key.Replace("?", "");
					valueProvider = valueProviders.FirstOrDefault(y => y != null && y.key == key);
				}

				var answer = answers.FirstOrDefault(x => x.key == key);

                if (answer == null)
                {
                    return false;
                }

			    // The empty array replaces null on the answer object itself, so it stays there
			    // after this call.
			    if (answer.values == null)
			    {
			        answer.values = new string[] {};
			    }

				if (valueProvider == null)
				{
					return false;
				}

				if (checkAnswered)
				{
					if (answer.values.HasItems())
					{
						return true;
					}
				}
				else
				{
                    // The not-is check comes before the plain is check because both tokens are
                    // present. It holds when the answer contains some choice of this provider but
                    // none whose value equals the last token.
                    if (ruleParts.Any(x => x.Trim() == "not") && ruleParts.Any(x => x.Trim() == "is"))
                    {
                        var value = ruleParts.Last().Replace("'", "").Trim();
                        if (valueProvider.transition_choices.Where(x => value.Equals(x.value)).All(y => !answer.values.Contains(y.value)) &&
                            valueProvider.transition_choices.Any(y => answer.values.Contains(y.value)))
                        {
                            return true;
                        }
                    }
					else if (ruleParts.Any(x => x.Trim() == "is"))
					{
						var value = ruleParts.Last().Replace("'", "").Trim();
						if (valueProvider.transition_choices.Where(x => value.Equals(x.value)).Any(y => answer.values.Contains(y.value)))
						{
							return true;
						}
					} else if(ruleParts.Any(x=>x.Trim() == "in"))
					{
					    // In the in form the value comes first, as in 'x' in answer.q1.
					    var value = ruleParts.First().Replace("'", "").Trim();

						if (valueProvider.transition_choices.Where(x => value.Equals(x.value)).Any(y => answer.values.Contains(y.value)))
                        {
                            return true;
                        }
					}
				}
			}

			// An attribute applies when a token contains its key in brackets, and its value is
			// compared with the last token after quotes are removed.
			foreach (var pair in attributes.AsNotNull())
			{
				if (ruleParts.Any(x => x.Contains("[" + pair.key + "]")))
				{
					if (ruleParts.Any(x => x.Trim() == "not") && ruleParts.Any(x => x.Trim() == "is"))
					{
                        var value = ruleParts.Last().Replace("'", "").Trim();
                        if (!string.Equals(pair.value, value))
                        {
                            return true;
                        }
					}
                    else if (ruleParts.Any(x => x.Trim() == "is"))
                    {
                        var value = ruleParts.Last().Replace("'", "").Trim();
                        if (string.Equals(pair.value, value))
                        {
                            return true;
                        }
                    }
				}
			}

			return false;
		}
	}
}
