/*
 * Wraps a Camera2 capture callback so that a capture failure reaches one CameraCaptureArgs
 * delegate. Only failure is forwarded, with state FAILED and a null capture result. Other capture
 * events keep the base behavior.
 */
using Android.Hardware.Camera2;

namespace talraRel.Android.MultiImage
{
    public class CameraCaptureCallback : CameraCaptureSession.CaptureCallback
    {
        CameraCaptureArgs callback;

        public CameraCaptureCallback(CameraCaptureArgs callback)
        {
            this.callback = callback;
        }

        public override void OnCaptureFailed(CameraCaptureSession session, CaptureRequest request, CaptureFailure failure)
        {
            base.OnCaptureFailed(session, request, failure);
            callback?.Invoke(CameraCaptureState.FAILED, session, request, null);
        }

        public delegate void CameraCaptureArgs(CameraCaptureState state, CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result);
    }
}
