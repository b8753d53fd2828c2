using System.Collections.Generic;

namespace talraRel
{
    /// <summary>
    /// An analytics custom dimension; its index is the number of its type.
    /// </summary>
    public class CustomDimension
    {
        public CustomDimensionType type { get; private set; }

        public string value { get; private set; }

        public int index => (int)type;

        public CustomDimension(CustomDimensionType type, string value)
        {
            this.type = type;
            this.value = value;
        }

        /// <summary>
        /// Dimensions for the ids of the given models and the page; missing models add nothing.
        /// </summary>
        public static List<CustomDimension> GetModelDimensions(SurveyModel survey = null, PlaceModel place = null, AssignmentModel assignment = null, SurveyModel response = null, string page = null)
        {
            return GetModelIdDimensions(survey?._id, place?._id, assignment?._id, response?.response_id, page);
        }

        /// <summary>
        /// Dimensions for the given ids; empty ids add nothing. A slot id stands in for a missing
        /// assignment id.
        /// </summary>
        public static List<CustomDimension> GetModelIdDimensions(string survey = null, string place = null, string assignment = null, string response = null, string page = null, string assignment_slot = null)
        {
            var dimensions = new List<CustomDimension>();

            Add(dimensions, CustomDimensionType.survey_id, survey);
            Add(dimensions, CustomDimensionType.place_id, place);
            Add(dimensions, CustomDimensionType.assignment_id, string.IsNullOrEmpty(assignment) ? assignment_slot : assignment);
            Add(dimensions, CustomDimensionType.response_id, response);
            Add(dimensions, CustomDimensionType.page_or_method, page);

            return dimensions;
        }

        private static void Add(List<CustomDimension> dimensions, CustomDimensionType type, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                dimensions.Add(new CustomDimension(type, value));
            }
        }
    }
}
