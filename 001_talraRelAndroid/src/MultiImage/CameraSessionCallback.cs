/*
 * Turns Camera2 capture-session lifecycle events into calls to one CameraSessionArgs delegate,
 * tagging each with a CameraSessionState value. The surface argument is non-null only for
 * SURFACE_PREPARED, and the other states pass null. When no delegate was given, events are
 * dropped.
 */
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.OS;
using Android.Views;
using Java.Interop;
using Java.Lang;

namespace talraRel.Android.MultiImage
{
    public class CameraSessionCallback : CameraCaptureSession.StateCallback
    {
        CameraSessionArgs callback;

        public CameraSessionCallback (CameraSessionArgs callback)
        {
            this.callback = callback;
        }

        public override void OnConfigured(CameraCaptureSession session)
        {
            callback?.Invoke (CameraSessionState.CONFIGURED, session, null);
        }

        public override void OnConfigureFailed(CameraCaptureSession session)
        {
            // Failure comes through the same delegate rather than as an exception, so the consumer
            // must check the state value.
            callback?.Invoke (CameraSessionState.CONFIGURED_FAILED, session, null);
        }

        public override void OnReady(CameraCaptureSession session)
        {
            base.OnReady(session);
            callback?.Invoke(CameraSessionState.READY, session, null);
        }

        public override void OnClosed(CameraCaptureSession session)
        {
            base.OnClosed(session);
            callback?.Invoke(CameraSessionState.CLOSED, session, null);
        }

        public override void OnSurfacePrepared(CameraCaptureSession session, Surface surface)
        {
            base.OnSurfacePrepared(session, surface);
            callback?.Invoke(CameraSessionState.SURFACE_PREPARED, session, surface);
        }

        public delegate void CameraSessionArgs(CameraSessionState state, CameraCaptureSession session, Surface surface);
    }
}
