/*
 * Camera screen that uses Camera2 to show a live preview from the first back-facing camera on a
 * SurfaceView. Opening the camera needs both a created surface and granted permissions, and
 * whichever of SurfaceCreated and OnPermissionsGranted comes second calls GetCamera2. The device
 * opens asynchronously. On OPENED, StartPreview creates a capture session on the surface, and when
 * the session reports READY, RunPreview starts a repeating preview request. Destroying the surface
 * or any non-OPENED camera state runs ReleaseCamera, which closes the session and device and
 * disables the capture button.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using Android.Hardware;
using Android.Views;
using Android.Widget;
using Java.IO;
using static Android.Hardware.Camera;
using Android.Support.V4.Content;
using Android.Hardware.Camera2;
using Android.Media;
using Android.OS;

namespace talraRel.Android.MultiImage
{
	[Activity(Label = "MultiImageActivity")]
	public class MultiImageActivity : CameraActivity, ISurfaceHolderCallback
    {
        private SurfaceView surfaceView = null;
        private ImageView captureButton = null;
        private TextView cancelText = null;
        private TextView finishText = null;
        private TextView imageCountText = null;
        private View flashView;

        private bool isPreviewRunning = false;
        private bool isSurfaceCreated = false;

        /// <summary>
        /// Only one capture may start at a time; OnCapturePress clears this before doing anything
        /// else.
        /// </summary>
        private bool safeForCapture = true;

        global::Android.Hardware.Camera2.CameraDevice cameraDevice = null;
        CameraStateCallback cameraCallback = null;

        CameraSessionCallback cameraSessionCallback = null;
        CameraCaptureCallback cameraCaptureCallback = null;

        string targetCameraId = null;
        global::Android.Hardware.Camera2.CameraCharacteristics targetCameraCharacteristics = null;
        global::Android.Hardware.Camera2.CameraCaptureSession captureSession = null;

        public bool IsCameraAvailable => cameraDevice != null;
        /// <summary>
        /// Needs both the created callback and a live Surface object; a holder can exist before its
        /// surface is usable.
        /// </summary>
        public bool IsSurfaceAvailable => surfaceView?.Holder?.Surface != null && isSurfaceCreated;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ActivityMultiImage);

            captureButton = FindViewById<ImageView>(Resource.Id.button_capture);
            cancelText = FindViewById<TextView>(Resource.Id.cancelText);
            finishText = FindViewById<TextView>(Resource.Id.finishText);
            imageCountText = FindViewById<TextView>(Resource.Id.imageCountText);

            flashView = FindViewById(Resource.Id.flashView);
            if (flashView != null)
            {
                // Starts fully transparent but visible.
                flashView.Alpha = 0.0f;
                flashView.Visibility = ViewStates.Visible;
            }

            surfaceView = FindViewById<SurfaceView>(Resource.Id.surfaceView);
            surfaceView.KeepScreenOn = true;
            // Registers this activity for surface lifecycle callbacks, which drive opening and
            // releasing the camera.
            surfaceView.Holder.AddCallback(this);

            captureButton.Click += OnCapturePress;
            // Stays disabled until the camera reports OPENED.
            captureButton.Enabled = false;

            cancelText.Click += OnCancelPress;
            finishText.Click += OnFinishPress;
        }

        public void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Format format, int width, int height)
        {
            this.Log("SurfaceChanged()");
		}

		public void SurfaceCreated(ISurfaceHolder holder)
		{
            this.Log("SurfaceCreated()");

            isSurfaceCreated = true;
            // If permissions are not yet granted, OnPermissionsGranted opens the camera later
            // instead.
            if (isPermissionsGranted) GetCamera2();
		}

		public void SurfaceDestroyed(ISurfaceHolder holder)
		{
            this.Log("SurfaceDestroyed()");
            ReleaseCamera();
		}

        public void OnCapturePress(object sender, EventArgs e)
        {
            // Ignores presses until the preview is running and while a previous press is still
            // being handled.
            if (!isPreviewRunning || !safeForCapture) return;
            safeForCapture = false;
            var width = surfaceView.Width;
            var height = surfaceView.Height;
        }

        protected override void OnPermissionsGranted()
        {
            if (IsSurfaceAvailable) GetCamera2();
        }

        /// <summary>
        /// Takes the first camera in the manager's list whose lens faces back and asks to open it.
        /// The outcome arrives later in OnCameraStateChange, so the return value does not show
        /// whether opening succeeded.
        /// </summary>
        private bool GetCamera2()
        {
            cameraCallback = cameraCallback ?? new CameraStateCallback(OnCameraStateChange);
            var manager = (global::Android.Hardware.Camera2.CameraManager)GetSystemService(CameraService);
            var cameras = manager.GetCameraIdList();

            // Resets the target first, so a search that finds no back camera leaves an empty id
            // and no stale characteristics.
            targetCameraId = string.Empty;
            targetCameraCharacteristics = null;
            foreach (var cameraId in cameras)
            {
                var camera = manager.GetCameraCharacteristics(cameraId);
                var lensFacing = (int)camera.Get(global::Android.Hardware.Camera2.CameraCharacteristics.LensFacing);
                if (lensFacing == (int)LensFacing.Back)
                {
                    targetCameraCharacteristics = camera;
                    targetCameraId = cameraId;
                    break;
                }
            }

            if (!Utilities.IsValid(targetCameraId))
            {
                this.Log("GetCamera2()-> Couldn't find a preferred back-facing camera");
                return false;
            }

            // With a null handler, the state callbacks are delivered on the calling thread's
            // looper.
            manager.OpenCamera(targetCameraId, cameraCallback, null);
            return false;
        }

        private void OnCameraStateChange(global::Android.Hardware.Camera2.CameraDevice device, CameraState state)
        {
            // Any other state closes the reported device and, if it is the current one, releases
            // the camera.
            if (state == CameraState.OPENED)
            {
                cameraDevice = device;
                captureButton.Enabled = true;

                // Clearing the running flag first lets StartPreview's guard pass when a device is
                // reopened.
                StopPreview();
                StartPreview();
            }
            else
            {
                device?.Close();
                // Only releases when the failing device is the one currently held, so a stale
                // device's error does not tear down a newer one.
                if (device == cameraDevice) ReleaseCamera();
            }
        }

        /// <summary>
        /// Only READY is acted on. The session is stored before RunPreview, which returns early
        /// without it.
        /// </summary>
        private void OnCameraSessionChange(CameraSessionState state, global::Android.Hardware.Camera2.CameraCaptureSession session, global::Android.Views.Surface surface)
        {
            if (state == CameraSessionState.READY)
            {
                captureSession = session;
                RunPreview();
            }
        }

        private void OnCameraCaptureChange(CameraCaptureState state, global::Android.Hardware.Camera2.CameraCaptureSession session, global::Android.Hardware.Camera2.CaptureRequest request, global::Android.Hardware.Camera2.TotalCaptureResult result)
        {
        }

        private void UnlockCamera()
        {
        }

        /// <summary>
        /// Stops in order: preview flag, then session, then device. This way nothing keeps using a
        /// session whose device is closed.
        /// </summary>
        private void ReleaseCamera()
        {
            StopPreview();
            captureSession?.Close();
            captureSession = null;
            cameraDevice?.Close();
            cameraDevice = null;
            captureButton.Enabled = false;
        }

        protected override void SetSupportedSize()
        {
        }

        protected override void StartPreview(bool updateCamera = true)
        {
            if (!isPreviewRunning && IsCameraAvailable && IsSurfaceAvailable)
            {
                // An existing session is reused, so no new session is created.
                if (captureSession != null)
                {
                    RunPreview();
                    return;
                }

                cameraSessionCallback = cameraSessionCallback ?? new CameraSessionCallback(OnCameraSessionChange);
                // Session creation is asynchronous; the preview begins in OnCameraSessionChange
                // once the session is READY.
                cameraDevice.CreateCaptureSession(new[] { surfaceView.Holder.Surface }, cameraSessionCallback, null);
                return;
            }

            // The reason is picked in order. For example, if the preview is not running, the
            // surface was created and the Surface exists, none of the checks match, so the default
            // message means the device is null.
            var reason = "camera wasn't ready";
            if (isPreviewRunning) reason = "preview already running";
            else if (!isSurfaceCreated) reason = "surface hasn't been created";
            else if (surfaceView?.Holder?.Surface == null) reason = "video view isn't ready";
            this.Log($"StartPreview()-> Couldn't start preview, reason: {reason}");
        }

        private void RunPreview()
        {
            if (captureSession == null) return;
            try
            {
                var builder = cameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
                builder.AddTarget(surfaceView.Holder.Surface);
                // Continuous autofocus for still pictures keeps the preview refocusing as the
                // scene changes.
                builder.Set(CaptureRequest.ControlAfMode, (int)ControlAFMode.ContinuousPicture);

                var request = builder.Build();
                cameraCaptureCallback = cameraCaptureCallback ?? new CameraCaptureCallback(OnCameraCaptureChange);
                captureSession.SetRepeatingRequest(request, cameraCaptureCallback, null);
                // Set only after SetRepeatingRequest succeeds. A CameraAccessException leaves the
                // flag false, so captures stay blocked.
                isPreviewRunning = true;
            }
            catch (CameraAccessException ex)
            {
                this.Log($"RunPreview()-> Camera exception - {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the flag only; the session and device are closed by ReleaseCamera.
        /// </summary>
        protected override void StopPreview()
        {
            isPreviewRunning = false;
        }
    }
}
