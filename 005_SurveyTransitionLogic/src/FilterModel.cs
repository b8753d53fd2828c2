/*
 * Holds one filter rule's data as settable properties, and a comparer that orders rule strings so
 * dont_show rules sort last.
 */
using System.Collections.Generic;

namespace Survey.TransitionLogic
{
	public class FilterModel
	{
		public const string RULE_DONT_SHOW = "dont_show";
		public const string RULE_ONLY_SHOW = "only_show";
		public const string RULE_SHOW = "show";

		/// <summary>
		/// RULE_DONT_SHOW compares greater than every other string, and all other pairs compare as
		/// 0.
		/// </summary>
		public class RuleComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				if (x == y)
				{
					return 0;
				}

				if (x != RULE_DONT_SHOW && y == RULE_DONT_SHOW)
				{
					return -1;
				}

				return x == RULE_DONT_SHOW ? 1 : 0;
			}
		}

		public string rule { get; set; }
		public string logic { get; set; }
		public List<string> products { get; set; }
		public List<string> product_ids { get; set; }
		public List<string> product_categories { get; set; }
		public string compiled_logic { get; set; }
		public string compiled_logic_id { get; set; }
	}
}
