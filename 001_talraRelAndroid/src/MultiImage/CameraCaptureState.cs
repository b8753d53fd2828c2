namespace talraRel.Android.MultiImage
{
    /// <summary>
    /// What CameraCaptureCallback reports of a capture.
    /// </summary>
    public enum CameraCaptureState
    {
        FAILED
    }
}
