namespace talraRel.Android.MultiImage
{
    /// <summary>
    /// What CameraSessionCallback reports of the capture session.
    /// </summary>
    public enum CameraSessionState
    {
        CONFIGURED,
        CONFIGURED_FAILED,
        READY,
        CLOSED,
        SURFACE_PREPARED
    }
}
