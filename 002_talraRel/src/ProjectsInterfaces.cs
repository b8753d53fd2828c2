/*
 * Sort keys for project lists and survey place lists.
 */
namespace talraRel {
    //API parameter
    public enum ProjectsListSort {
        name,
        places_available,
        reward
    }
    public enum SurveyPlaceSort {
        distance,
        due_date,
    }
}
