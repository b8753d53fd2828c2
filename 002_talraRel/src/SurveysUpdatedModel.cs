/*
 * Models for a surveys-updated reply and a light survey summary. Implicit conversions let an id
 * string or a full SurveyModel stand where a summary is expected. Comparer matches summaries by
 * survey_id alone.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
    public class SurveysUpdatedModel
    {
        public List<SurveyModel> updated_surveys { get; set; }
        public List<string> requested_surveys { get; set; }
    }

    public class SurveySummaryModel
    {
        [JsonIgnore]
        public string truncated_short_description
        {
            get
            {
                string desc = this.description;
                if (Utilities.IsValid(desc))
                {
                    // The non-greedy pattern strips each tag separately. Text of 300 characters is
                    // then cut to its first 240 plus "...", 243 characters in all.
                    desc = Regex.Replace(desc, "<.*?>", string.Empty);
                }
                if (Utilities.IsValid(desc) && desc.Length > 240)
                {
                    desc = desc.Substring(0, 240) + "...";
                }
                return desc;
            }
        }

        public string survey_id { get; set; }
        public string title { get; set; }
        public string description { get; set; }

        /// <summary>
        /// Yields an id-only summary whose title and description stay null.
        /// </summary>
        public static implicit operator SurveySummaryModel(string id)
        {
            return new SurveySummaryModel()
            {
                survey_id = id
            };
        }

        public static implicit operator SurveySummaryModel(SurveyModel survey)
        {
            return new SurveySummaryModel()
            {
                title = survey.title,
                description = survey.description,
                survey_id = survey._id,
            };
        }

        public class Comparer : EqualityComparer<SurveySummaryModel>
        {
            public override bool Equals(SurveySummaryModel x, SurveySummaryModel y)
            {
                return x != null && y != null && x.survey_id == y.survey_id;
            }

            public override int GetHashCode(SurveySummaryModel obj)
            {
                // A null survey_id hashes as "", which stays consistent with Equals treating two
                // null ids as equal.
                return obj.survey_id.OnNull("").GetHashCode();
            }
        }
    }
}
