/*
 * Substitutes attribute values into a logic string. Each attribute's key, wrapped in square
 * brackets, is replaced by its cleaned value as a single-quoted JS literal.
 */
using Survey.Helper;
using System.Collections.Generic;

namespace Survey.TransitionLogic.Helpers
{
    public static class AttributeHelpers
    {
        public const char AttributeOpeningDelimiter = '[';
        public const char AttributeClosingDelimiter = ']';

        /// <summary>
        /// Replacements run in list order on the growing string. For example, "[visit_number] &gt;
        /// 2" with value "3" becomes "'3' &gt; 2".
        /// </summary>
        public static string ReplaceAttributes(this string str, List<ITransitionAttribute> attributes)
        {
            foreach (var t in attributes.AsNotNull())
            {
                str = str.Replace(t.AsKeyString(), string.Format("'{0}'", t.value.CleanForJs()));
            }
            return str;
        }

        public static string AsKeyString(this ITransitionAttribute attribute)
        {
            return string.Format("{0}{1}{2}", AttributeOpeningDelimiter, attribute.key, AttributeClosingDelimiter);
        }
    }
}
