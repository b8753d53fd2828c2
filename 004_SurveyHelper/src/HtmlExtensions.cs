/*
 * Turns strings and enum values into HtmlString for views. ToHtml decodes entities and wraps text,
 * ToPretty picks an enum's display text, and ToLabel picks a CSS class name from an enum's
 * Category.
 */
using Microsoft.AspNetCore.Html;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Web;

namespace Survey.Helper
{
    public static class HtmlExtensions
    {
        public static HtmlString ToHtml(this string str)
        {
            return ToHtml(str, "", "");
        }

        /// <summary>
        /// Blank input yields an empty HtmlString without the prefix or suffix. Otherwise entities
        /// such as &amp;amp; are decoded, the text is trimmed, and a null prepend or append counts
        /// as empty.
        /// </summary>
        public static HtmlString ToHtml(this string str, string prepend, string append)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return new HtmlString(string.Empty);
            }

            return new HtmlString(prepend.OnNullOrEmpty("")
                + HttpUtility.HtmlDecode(str.OnNullOrEmpty("").Trim())
                + append.OnNullOrEmpty(""));
        }

        public static HtmlString ToPretty(this Enum str)
        {
            Type type = str.GetType();
            // GetName is null for a value with no single named member, such as combined flags. The
            // ToString text is then title-cased instead.
            string name = Enum.GetName(type, str);

            if (name != null)
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    DescriptionAttribute attr
                      = Attribute.GetCustomAttribute(field,
                        typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attr != null)
                    {
                        return new HtmlString(attr.Description);
                    }
                }
            }

            return new HtmlString(str.ToString().ToProper());
        }

        public static HtmlString ToLabel(this Enum str)
        {
            Type type = str.GetType();
            string name = Enum.GetName(type, str);

            if (name != null)
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    CategoryAttribute attr = Attribute.GetCustomAttribute(field,
                        typeof(CategoryAttribute)) as CategoryAttribute;
                    if (attr != null)
                    {
                        // The "label-" prefix is added when missing, so Category "success" gives
                        // "label-success", and an empty Category gives "label-default".
                        string category = attr.Category.OnNullOrEmpty("label-default");
                        category = category.StartsWith("label-") ? category : "label-" + category;
                        return new HtmlString(category);
                    }
                }
            }

            // Also returned when the value has no name or no Category attribute.
            return new HtmlString("label-default");
        }
    }
}
