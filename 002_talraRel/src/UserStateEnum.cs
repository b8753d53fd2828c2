/*
 * User state flags covering push, calendar sync, the walkthrough and registration contact
 * requests.
 */
using Newtonsoft.Json;
using Survey.TransitionLogic;

namespace talraRel {
    public enum UserStateEnum {
        push_enabled,
        push_disabled,
        calendar_sync_disabled,
        calendar_sync_enabled,
        walkthrough_presented,
        registration_contact_requested,
    }
}
