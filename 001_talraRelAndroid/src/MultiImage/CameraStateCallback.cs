/*
 * Forwards Camera2 device lifecycle events (opened, disconnected, error) to one CameraStateArgs
 * delegate with a matching CameraState value. The specific CameraError code is not passed on, so
 * consumers learn only that an error occurred.
 */
using Android.Hardware.Camera2;
using Android.Runtime;
using Java.Interop;
using Java.Lang;

namespace talraRel.Android.MultiImage
{
    public class CameraStateCallback : CameraDevice.StateCallback
    {
        CameraStateArgs callback;

        public CameraStateCallback(CameraStateArgs callback)
        {
            this.callback = callback;
        }

        public override void OnDisconnected(CameraDevice camera)
        {
            callback?.Invoke(camera, Android.MultiImage.CameraState.DISCONNECTED);
        }

        public override void OnError(CameraDevice camera, [GeneratedEnum] CameraError error)
        {
            callback?.Invoke(camera, Android.MultiImage.CameraState.ERROR);
        }

        public override void OnOpened(CameraDevice camera)
        {
            callback?.Invoke(camera, Android.MultiImage.CameraState.OPENED);
        }
        
        public delegate void CameraStateArgs(CameraDevice device, CameraState state);
    }
}
