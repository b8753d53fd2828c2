namespace talraRel {
    /// <summary>
    /// basic is the default in IGAHelper.SetLaunchMethod.
    /// </summary>
    public enum AppLaunchMethod {
        basic,
        push_notification,
        url_scheme,
    }
}
