namespace talraRel {
    /// <summary>
    /// Normal is the default in IGAHelper.SetLaunchMethod.
    /// </summary>
    public enum AppLaunchMethod {
        Normal,
        Push,
        url_scheme,
    }
}
