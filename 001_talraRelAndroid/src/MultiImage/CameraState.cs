namespace talraRel.Android.MultiImage
{
    /// <summary>
    /// What CameraStateCallback reports of the camera device.
    /// </summary>
    public enum CameraState
    {
        OPENED,
        DISCONNECTED,
        ERROR
    }
}
