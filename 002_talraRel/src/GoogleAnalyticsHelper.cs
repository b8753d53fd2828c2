/*
 * Every dimension and metric member carries an explicit integer, so reordering members keeps the
 * value cast from it. Dimensions jump from 9 to 100.
 */
using Newtonsoft.Json;

namespace talraRel {
    public enum CustomDimensionType {
        survey_id = 1,
        place_id = 2,
        assignment_id = 3,
        response_id = 4,
        page_or_method = 5,
        launch_method = 6,
        location_permission_set = 7,
        type = 8,
        user_id = 9,
        extension_time = 100,
        extension_response = 101,
    }

    public enum CustomMetricType {
        account_age = 1,
        storage_used_mb = 2,
    }
}
