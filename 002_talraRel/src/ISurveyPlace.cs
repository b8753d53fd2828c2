/*
 * Read-only view joining a survey, place, assignment, slot and response with analytics dimensions
 * and state flags. Only is_auto_generated_offer can be set.
 */
namespace talraRel
{
    public interface ISurveyPlace
    {
        SurveyModel survey { get; }
        PlaceModel place { get; }
        AssignmentModel assignment { get; }
        AssignmentSlotModel assignment_slot { get; }
        SurveyModel response { get; }
        CustomDimension[] ga_dimensions { get; }

        bool is_available { get; }
        bool has_line { get; }
        bool is_parent { get; }
        bool is_auto_generated_offer { get; set; }
    }

}
