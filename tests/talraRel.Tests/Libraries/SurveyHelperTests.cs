/*
 * Checks Survey.Helper's extension methods one behaviour per test. The tests cover null-tolerant
 * collection and string helpers, ObjectId validation, title casing, postal-code time zones, HTML
 * wrapping of strings and enum values, and assembly listing. Every test calls the extensions on
 * literals or small local types, and no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace talraRel.Tests
{
    // Inside the namespace, so Survey.Helper's extensions come before talraRel.Utilities' of the same name.
    using Survey.Helper;

    public class SurveyHelperTests
    {
        /// <summary>
        /// Place carries only a postal code and Admin only a zone id, the two sources ToLocalTime
        /// can read.
        /// </summary>
        class Place : ITimeZoneZip { public string zip { get; set; } }
        class Admin : ITimeZone { public string time_zone { get; set; } }

        /// <summary>
        /// One member per case of ToPretty and ToLabel: both attributes, only a category, and
        /// neither.
        /// </summary>
        enum Status
        {
            [Description("Needs review"), Category("warning")] pending_review,
            [Category("label-info")] open,
            closed_out
        }

        [Fact]
        public void Collection_helpers_treat_null_as_empty()
        {
            // AsNotNull and HasItems accept a null list; OnNull swaps in the fallback only for
            // null, so a non-empty array comes back as is.
            List<int> none = null;
            Assert.Empty(none.AsNotNull());
            Assert.False(none.HasItems());
            Assert.False(new int[0].HasItems());
            Assert.True(new[] { 1 }.HasItems());
            Assert.Equal(new[] { 9 }, none.OnNull(new[] { 9 }));
            Assert.Equal(new[] { 1 }, new[] { 1 }.OnNull(new[] { 9 }));
        }

        [Fact]
        public void Stringify_separates_items_but_not_after_the_last()
        {
            // The separator goes only between items, the format applies to each item, and a null
            // sequence gives an empty string.
            Assert.Equal("a, b, c", new[] { "a", "b", "c" }.Stringify(", "));
            Assert.Equal("[1][2]", new[] { 1, 2 }.Stringify(format: "[{0}]"));
            Assert.Equal("", ((string[])null).Stringify(","));
        }

        [Fact]
        public void String_fallbacks_differ_on_empty_and_whitespace()
        {
            // Each fallback widens the previous one: OnNull replaces only null, OnNullOrEmpty also
            // "", and OnNullOrWhiteSpace also a lone space.
            Assert.Equal("x", ((string)null).OnNull("x"));
            Assert.Equal("", "".OnNull("x"));
            Assert.Equal("x", "".OnNullOrEmpty("x"));
            Assert.Equal(" ", " ".OnNullOrEmpty("x"));
            Assert.Equal("x", " ".OnNullOrWhiteSpace("x"));
            Assert.Equal("v", "v".OnNullOrWhiteSpace("x"));
        }

        [Fact]
        public void IsValidObjectId_needs_24_hex_digits()
        {
            // Mixed case passes; 23 characters, a non-hex 'g' or null fail.
            Assert.True("5f1a2B3c4d5e6f7a8b9c0d1e".IsValidObjectId());
            Assert.False("5f1a2b3c4d5e6f7a8b9c0d1".IsValidObjectId());
            Assert.False("5f1a2b3c4d5e6f7a8b9c0d1g".IsValidObjectId());
            Assert.False(((string)null).IsValidObjectId());
        }

        [Fact]
        public void ToProper_title_cases_snake_case()
        {
            Assert.Equal("In Progress", "IN_progress".ToProper());
            Assert.Null(((string)null).ToProper());
        }

        [Fact]
        public void GetTimeZoneId_tries_three_then_two_then_one_leading_characters()
        {
            // The last three cases expect UTC: an unmatched prefix, a four-digit code and no code
            // at all.
            Assert.Equal(DateTimeExtensions.AK, new Place { zip = "99501" }.GetTimeZoneId());
            Assert.Equal(DateTimeExtensions.AZ, new Place { zip = "85001-1234" }.GetTimeZoneId());
            Assert.Equal(DateTimeExtensions.EST, new Place { zip = "10001" }.GetTimeZoneId());
            Assert.Equal(DateTimeExtensions.EST, new Place { zip = "x0a 1h0" }.GetTimeZoneId());
            Assert.Equal(DateTimeExtensions.MST, new Place { zip = "T2P-1J9" }.GetTimeZoneId());
            Assert.Equal("UTC", new Place { zip = "Z1234" }.GetTimeZoneId());
            Assert.Equal("UTC", new Place { zip = "1000" }.GetTimeZoneId());
            Assert.Equal("UTC", new Place().GetTimeZoneId());
        }

        [Fact]
        public void ToLocalTime_converts_with_the_postal_codes_windows_zone()
        {
            var winter = new DateTime(2024, 1, 15, 12, 0, 0);
            var summer = new DateTime(2024, 7, 15, 12, 0, 0);
            // The input is read as UTC: January noon becomes 04:00 for 90210, eight hours back,
            // and July noon becomes 09:30 for A1C 5M2, two and a half hours back.
            Assert.Equal(new DateTime(2024, 1, 15, 4, 0, 0), winter.ToLocalTime(new Place { zip = "90210" }));
            Assert.Equal(new DateTime(2024, 7, 15, 9, 30, 0), summer.ToLocalTime(new Place { zip = "A1C 5M2" }));
        }

        [Fact]
        public void ToLocalTime_without_a_zone_falls_back_to_the_admin_zone_then_unchanged()
        {
            var date = new DateTime(2024, 1, 15, 12, 0, 0);
            // CST from the admin turns noon into 06:00; when neither the postal code nor the empty
            // admin gives a zone, the date comes back unchanged.
            Assert.Equal(new DateTime(2024, 1, 15, 6, 0, 0), date.ToLocalTime(new Admin { time_zone = DateTimeExtensions.CST }));
            Assert.Equal(date, date.ToLocalTime(new Place { zip = "Z1234" }, new Admin()));
        }

        [Fact]
        public void ToHtml_decodes_trims_and_wraps()
        {
            // A whitespace-only string yields an empty result without the tags.
            Assert.Equal("<b>Tom & Jerry</b>", "  Tom &amp; Jerry ".ToHtml("<b>", "</b>").Value);
            Assert.Equal("", "  ".ToHtml("<b>", "</b>").Value);
        }

        [Fact]
        public void Enum_html_uses_description_and_category_attributes()
        {
            // ToPretty prefers the Description, else title-cases the name; ToLabel prefixes a bare
            // category with "label-", keeps one already prefixed, and falls back to
            // "label-default".
            Assert.Equal("Needs review", Status.pending_review.ToPretty().Value);
            Assert.Equal("Closed Out", Status.closed_out.ToPretty().Value);
            Assert.Equal("label-warning", Status.pending_review.ToLabel().Value);
            Assert.Equal("label-info", Status.open.ToLabel().Value);
            Assert.Equal("label-default", Status.closed_out.ToLabel().Value);
        }

        [Fact]
        public void GetAssemblies_lists_survey_assemblies_of_a_folder_or_the_domain()
        {
            var bin = AppContext.BaseDirectory;
            var survey = AppExtensions.GetAssemblies(bin);
            Assert.Superset(new HashSet<string> { "SurveyEnums", "SurveyHelper", "SurveyTransitionLogic" }, survey.Select(x => x.name).ToHashSet());
            Assert.All(survey, x => Assert.Contains("survey", x.name.ToLower()));
            Assert.Equal("1.0.0.0", survey.First(x => x.name == "SurveyHelper").version);
            // With "a" as second argument non-survey assemblies such as xunit.core appear; a null
            // folder lists the given AppDomain's assemblies, and a missing folder gives an empty
            // list.
            Assert.Contains(AppExtensions.GetAssemblies(bin, "a"), x => x.full_name.StartsWith("xunit.core,"));
            Assert.Contains(AppExtensions.GetAssemblies(null, appDomain: AppDomain.CurrentDomain), x => x.name == "SurveyHelper");
            Assert.Empty(AppExtensions.GetAssemblies("/no/such/folder"));
        }
    }
}
