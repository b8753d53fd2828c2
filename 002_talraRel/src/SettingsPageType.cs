/*
 * Selects which settings page to open. LaunchApplicationSettings defaults to LOCATION.
 */
namespace talraRel
{
    public enum SettingsPageType
    {
        LOCATION,
        PERMISSIONS,
        NOTIFICATIONS
    }
}
