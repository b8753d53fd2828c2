/*
 * Runs a screen that takes several photos in a row with the legacy Camera API and shows them in a
 * grid. A TextureView shows the live preview. The capture button grabs a scaled bitmap of the
 * preview as a thumbnail, then takes a full JPEG. Both are written under FilesDir with EXIF data
 * before OnPictureAdded reports them. A three-value state machine owns the camera: entering
 * Capture opens it and starts the preview, leaving Capture stops and releases it, and Grid only
 * refreshes the adapter. Lifecycle, surface and permission callbacks all go through SetState. The
 * last active state and the flash setting are kept in the instance bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Gms.Vision.Texts;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Survey.Helper;
using talraRel.Controls;
using Camera = Android.Hardware.Camera;
using Exception = System.Exception;
using File = Java.IO.File;
using FileOutputStream = Java.IO.FileOutputStream;
using Math = Java.Lang.Math;

namespace talraRel.Android.MultiImage
{
    /// <summary>
    /// Besides the activity, this class serves as the surface listener, the JPEG and autofocus
    /// callback, and the grid adapter's callback, so camera and adapter events all land here.
    /// </summary>
    [Activity(Label = "LegacyMultiImageActivity")]
    public class LegacyMultiImageActivity : CameraActivity, TextureView.ISurfaceTextureListener, Camera.IPictureCallback, MultiImageAdapter.ICallback, Camera.IAutoFocusCallback
    {
        /// <summary>
        /// Disabled holds no camera. Capture holds the camera and the running preview. Grid shows
        /// the adapter, and the camera has already been released on the way out of Capture.
        /// </summary>
        public enum State
        {
            Disabled,
            Capture,
            Grid
        }

        TextureView previewView;
        Button captureButton;
        LinearLayout cancelView;
        LinearLayout finishView;
        TextView imageCountText;
        View flashView;
        /// <summary>
        /// Preview frame grabbed at the moment of capture. It is used both for the thumbnail file
        /// and the shortcut icon. ClearThumbnail recycles it before each new grab and when leaving
        /// Capture.
        /// </summary>
        Bitmap latestThumbnail;

        RelativeLayout gridLayout;
        GridView gridView;
        ImageView gotoGridImage;
        LinearLayout gotoGridLayout;
        RelativeLayout gotoCaptureLayout;
        MultiImageAdapter gridAdapter;

        RelativeLayout captureView;
        RelativeLayout controlGridLayout;
        RelativeLayout controlCaptureLayout;
        TextView questionTitleText;
        TextView selectedText;
        ImageView flashToggle;

        bool flashOn;
        /// <summary>
        /// currentState is the state being shown. lastActiveState is the last state other than
        /// Disabled, so a pause/resume or a saved bundle can return to Grid instead of Capture.
        /// </summary>
        State currentState;
        State lastActiveState;

        int cameraId;
        Camera camera;
        /// <summary>
        /// isPreviewRunning gates flash, focus and capture. safeForAutoFocus stays false while a
        /// focus request is pending, so taps in that time are ignored.
        /// </summary>
        bool isPreviewRunning = false;
        bool safeForAutoFocus = false;
        TextRecognizer textRecognizer;

        public static string DATA_CAMERA_STATE = "dataCameraState";
        public static string DATA_CAMERA_FLASH_STATE = "dataCameraLightState";
        public static string DATA_RECOGNIZED_TEXTS = "dataRecognizedTexts";

        /// <summary>
        /// Cleared by OnCapturePress and set again at the end of OnPictureTaken, so a second press
        /// cannot issue TakePicture while a picture is in flight.
        /// </summary>
        bool safeForCapture = true;

        public bool IsCameraAvailable { get { return camera != null; } }
        /// <summary>
        /// Needs both a live SurfaceTexture and the flag set in OnSurfaceTextureAvailable; either
        /// alone is not enough to start a preview.
        /// </summary>
        public bool IsSurfaceAvailable { get { return previewView?.SurfaceTexture != null && isSurfaceAvailable; } }
        /// <summary>
        /// Both checks ask the PackageManager for device features, not the opened camera's
        /// parameters.
        /// </summary>
        bool IsFlashAvailable { get { return PackageManager.HasSystemFeature("android.hardware.camera.flash"); } }
        bool IsAutoFocusAvailable { get { return PackageManager.HasSystemFeature("android.hardware.camera.autofocus"); } }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.activity_legacy_multi_image);

            previewView = FindViewById<TextureView>(Resource.Id.multi_image_texture_view);
            captureButton = FindViewById<Button>(Resource.Id.multi_image_capture);
            cancelView = FindViewById<LinearLayout>(Resource.Id.multi_image_cancel);
            finishView = FindViewById<LinearLayout>(Resource.Id.multi_image_finish);
            flashView = (View)FindViewById(Resource.Id.multi_image_flash_view);
            gridLayout = FindViewById<RelativeLayout>(Resource.Id.multi_image_grid_layout);
            gridView = FindViewById<GridView>(Resource.Id.multi_image_grid_view);
            gotoGridLayout = FindViewById<LinearLayout>(Resource.Id.multi_image_camera_goto_layout);
            gotoGridImage = FindViewById<ImageView>(Resource.Id.multi_image_goto_icon);
            imageCountText = FindViewById<TextView>(Resource.Id.multi_image_camera_goto_count);
            captureView = FindViewById<RelativeLayout>(Resource.Id.multi_image_capture_layout);
            gotoCaptureLayout = FindViewById<RelativeLayout>(Resource.Id.multi_image_goto_capture_layout);
            controlGridLayout = FindViewById<RelativeLayout>(Resource.Id.multi_image_grid_controls);
            controlCaptureLayout = FindViewById<RelativeLayout>(Resource.Id.multi_image_capture_controls);
            questionTitleText = FindViewById<TextView>(Resource.Id.multi_image_question_title);
            selectedText = FindViewById<TextView>(Resource.Id.multi_image_grid_title);
            flashToggle = FindViewById<ImageView>(Resource.Id.multi_image_flash);

            // Keeps the display awake while the preview is visible, and registers for the surface
            // callbacks that drive the move into Capture.
            previewView.KeepScreenOn = true;
            previewView.SurfaceTextureListener = this;

            // The adapter is both the grid's data source and its item click listener. It gets this
            // activity back as its callback, so selection changes come in through
            // OnCaptureChanged.
            gridAdapter = new MultiImageAdapter(this, this);
            gridView.Adapter = this.gridAdapter;
            gridView.OnItemClickListener = this.gridAdapter;

            captureButton.Click += OnCapturePress;
            // Capture and the grid shortcuts start disabled. SetState enables them only when the
            // matching state is entered.
            captureButton.Enabled = false;

            gotoGridLayout.Click += ToggleGrid;
            gotoGridLayout.Enabled = false;

            controlCaptureLayout.Click += ToggleGrid;
            controlCaptureLayout.Enabled = false;

            cancelView.Click += OnCancelPress;
            finishView.Click += OnFinishPress;
            flashToggle.Click += OnFlashPress;
            previewView.Click += OnAutoFocusPress;

            // currentState still has its default Disabled here, so no teardown runs. ToggleView
            // hides every state-bound view until the surface or OnResume moves the screen into
            // Capture.
            SetState(State.Disabled);
            UpdateUi();
            UpdateGridPreview();
            // The title comes from the launching intent's "questionName" extra and is null if the
            // extra is missing.
            questionTitleText.Text = Intent.GetStringExtra("questionName");
        }

        protected override void OnPause()
        {
            // Entering Disabled stops the preview and releases the camera before the base pause.
            // It also records the outgoing state in lastActiveState for OnResume.
            SetState(State.Disabled);
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Returns to lastActiveState if one was recorded, otherwise to Capture. If the surface
            // is not ready yet, the camera opens but the preview waits for
            // OnSurfaceTextureAvailable.
            RestoreState(State.Capture);
        }

        protected override void OnPermissionsGranted()
        {
            // If permission arrives before the surface exists, the screen stays as it is;
            // OnSurfaceTextureAvailable then enters Capture instead.
            if (IsSurfaceAvailable)
            {
                SetState(State.Capture);
            }
        }

        #region Bundle Save

        protected override void OnSetData(Bundle bundle)
        {
            base.OnSetData(bundle);
            if (bundle == null)
            {
                // No data to read back
                return;
            }
            // Only lastActiveState is restored, not currentState, so the saved state takes effect
            // through RestoreState in OnResume. A missing key falls back to Disabled, and flash
            // falls back to off.
            lastActiveState = (State)bundle.GetInt(DATA_CAMERA_STATE, (int)State.Disabled);
            flashOn = bundle.GetBoolean(DATA_CAMERA_FLASH_STATE);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // After OnPause, currentState is Disabled, so the state worth keeping is
            // lastActiveState. Example: in Grid, a pause sets current to Disabled and last to
            // Grid, and Grid is saved. If both are Disabled, no key is written.
            if (currentState != State.Disabled)
            {
                outState.PutInt(DATA_CAMERA_STATE, (int)currentState);
            }
            else if (lastActiveState != State.Disabled)
            {
                outState.PutInt(DATA_CAMERA_STATE, (int)lastActiveState);
            }
            outState.PutBoolean(DATA_CAMERA_FLASH_STATE, flashOn);
            base.OnSaveInstanceState(outState);
        }

        #endregion

        #region Surface Callbacks

        public void OnSurfaceTextureUpdated(SurfaceTexture texture) { }

        /// <summary>
        /// A size change may need a different preview size and orientation, so the preview is
        /// restarted with updateCamera true to recompute them.
        /// </summary>
        public void OnSurfaceTextureSizeChanged(SurfaceTexture texture, int width, int height)
        {
            this.Log("OnSurfaceTextureSizeChanged()");
            StopPreview();
            StartPreview(true);
        }

        public void OnSurfaceTextureAvailable(SurfaceTexture surfaceTexture, int width, int height)
        {   
            this.Log("OnSurfaceTextureAvailable()");

            // The flag is set first so IsSurfaceAvailable passes inside StartPreview. Without
            // permissions, OnPermissionsGranted makes the move later.
            isSurfaceAvailable = true;
            if (isPermissionsGranted)
                SetState(State.Capture);
        }

        /// <summary>
        /// Moving to Disabled releases the camera before the texture goes away. Returning false
        /// tells TextureView not to release the SurfaceTexture itself.
        /// </summary>
        public bool OnSurfaceTextureDestroyed(SurfaceTexture surfaceTexture)
        {
            this.Log("OnSurfaceTextureDestroyed()");
            isSurfaceAvailable = false;
            SetState(State.Disabled);

            return false;
        }

        #endregion
         
        public void OnFlashPress(object sender, EventArgs e)
        {
            // Flash changes only while a preview runs on an open camera with a flash unit. The
            // flag still feeds StartPreview and the saved bundle.
            if (IsFinishing || !IsFlashAvailable || camera == null || !isPreviewRunning)
                return;
            flashOn = !flashOn;
            if (this.flashToggle != null)
            {
                this.flashToggle.SetImageResource(flashOn ? Resource.Drawable.baseline_flash_on_black_24dp : Resource.Drawable.baseline_flash_off_black_24dp);
                this.flashToggle.Alpha = flashOn ? 9f : 0.75f;
            }
            // Pushes the new mode to the live camera right away, by reading, changing and writing
            // back its parameter set.
            var parms = camera.GetParameters();
            parms.FlashMode = flashOn ? global::Android.Hardware.Camera.Parameters.FlashModeOn : global::Android.Hardware.Camera.Parameters.FlashModeOff;
            camera.SetParameters(parms);
        }

        public void OnAutoFocusPress(object sender, EventArgs e)
        {
            // A tap on the preview starts a one-shot focus. The flag is cleared before the call so
            // repeated taps are dropped until OnAutoFocus runs.
            if (IsFinishing || !IsAutoFocusAvailable || camera == null || !isPreviewRunning || !safeForAutoFocus)
                return;
            safeForAutoFocus = false;
            try
            {
                camera.AutoFocus(this);
            }
            catch (Exception)
            {
                // If AutoFocus throws, no callback will come, so the flag is restored here or taps
                // would stay blocked.
                safeForAutoFocus = true;
            }
        }

        public void OnAutoFocus(bool success, Camera camera)
        {
            // Re-allows focus taps whether or not focusing succeeded.
            safeForAutoFocus = true;
        }

        public void OnCapturePress(object sender, EventArgs e)
        {
            if (!isPreviewRunning || previewView == null || !safeForCapture || !isPermissionsGranted)
                return;

            // Blocks repeated presses until OnPictureTaken has saved the picture and restarted the
            // preview.
            safeForCapture = false;

            int w = previewView.Width;
            int h = previewView.Height;

            // The thumbnail must be read from the TextureView before TakePicture, because the
            // legacy camera stops the preview while it captures.
            CaptureThumbnail();
            DebugTrackTime("TakePicture");
            // Only the JPEG callback is passed (shutter and raw are null), so OnPictureTaken gets
            // the compressed bytes.
            camera.TakePicture(null, null, this);
            // The preview is not running after TakePicture, which lets OnPictureTaken restart it.
            isPreviewRunning = false;
        }

        void CaptureThumbnail()
        {
            if (previewView == null)
                return;
            DebugTrackTime("ClearThumbnail");
            ClearThumbnail();
            // Scales the longer view side to 360 and keeps the aspect ratio. Example: a 1080x1920
            // view gives th=360 and tw=(360/1920)*1080=202.5, truncated to 202.
            int th = 0;
            int tw = 0;
            if (previewView.Width > previewView.Height)
            {
                tw = 360;
                th = (int)(((float)tw / previewView.Width) * previewView.Height);
            }
            else
            {
                th = 360;
                tw = (int)(((float)th / previewView.Height) * previewView.Width);
            }

            DebugTrackTime("GetThumbnail");
            // GetBitmap renders the current preview frame at the requested size as a new bitmap
            // owned by this activity.
            latestThumbnail = previewView.GetBitmap(tw, th);
        }

        void ClearThumbnail()
        {
            if (latestThumbnail != null)
            {
                // The ImageView lets go of the bitmap before Recycle, so it never tries to draw a
                // recycled bitmap.
                if (gotoGridImage != null)
                    gotoGridImage.SetImageBitmap(null);
                latestThumbnail.Recycle();
                latestThumbnail.Dispose();
                latestThumbnail = null;
            }
        }

        public void OnPictureTaken(byte[] data, Camera camera)
        {
            DebugTrackTime("GetFile");
            var recognizedTexts = new List<SurveyTextRecognition>();
            // The picture goes into the app's private FilesDir under the name from
            // GetOutputMediaPath. That bare name, not the full path, is what gets reported.
            var fileName = GetOutputMediaPath();
            File pictureFile = new File(FilesDir, fileName);
            var thumbnailPath = "";
            if (pictureFile != null)
            {
                try
                {
                    DebugTrackTime("SaveImage");
                    using (var stream = new FileOutputStream(pictureFile))
                    {
                        stream.Write(data);
                        stream.Flush();
                    }

                    DebugTrackTime("SaveExif");
                    // The full image gets an orientation tag built from the current display
                    // rotation and camera mounting, because the JPEG bytes are written as the
                    // sensor produced them.
                    SaveExif(pictureFile.AbsolutePath, true);

                    if (latestThumbnail != null)
                    {
                        DebugTrackTime("GetThumbnailFile");
                        // The thumbnail name is derived from the picture name. Its full path is
                        // built from FilesDir, but only the relative name is recorded in
                        // thumbnailPath.
                        var thumbnailFileName = GetThumbnailPath(fileName);
                        var thumbnailFilePathUri = $"{FilesDir.AbsolutePath}/{thumbnailFileName}";
                        DebugTrackTime("SaveThumbnail");
                        using (var thumbnailStream = new FileStream(thumbnailFilePathUri, FileMode.OpenOrCreate))
                        {
                            // The preview bitmap is stored as a JPEG at quality 85. thumbnailPath
                            // is set only after this write has gone through without throwing.
                            latestThumbnail.Compress(Bitmap.CompressFormat.Jpeg, 85, thumbnailStream);
                            thumbnailStream.Flush();

                            thumbnailPath = thumbnailFileName;
                        }

                        DebugTrackTime("SaveThumbnailExif");
                        // Thumbnail EXIF is written with the thumbnail flag and without an
                        // orientation tag.
                        SaveExif(thumbnailFilePathUri, false, true);
                    }

                    DebugTrackTime("Dispose");

                    // Text recognition runs on the saved file through TextRecognitionTask.
                    // Non-null results come back later through OnRecognizedTextsAdded, after this
                    // method has returned.
                    if (includeTextRecognition)
                    {
                        var textRecognition = new TextRecognitionTask(this);
                        textRecognition.OnComplete += (obj) =>
                        {
                            if (obj != null)
                                OnRecognizedTextsAdded(obj);
                        };
                        textRecognition.Execute(FilesDir, fileName);
                    }
                    pictureFile.Dispose();
                }
                catch (FileNotFoundException ex)
                {
                    // Blanking the name keeps a failed save from being reported as an added
                    // picture further down.
                    fileName = string.Empty;
                    this.Log($"OnPictureTaken()-> No file found at {pictureFile.AbsolutePath}, Exception: {ex.Message}");
                }
                catch (IOException ex)
                {
                    fileName = string.Empty;
                    this.Log($"OnPictureTaken()-> IO Exception: {ex.Message}");
                }
            }

            DebugTrackTime("StartPreview");
            // Restarts with updateCamera false: the camera keeps the parameters set before the
            // capture, so only StartPreview is repeated.
            if (!isPreviewRunning)
                StartPreview(false);
            // Capture is allowed again even if saving failed, so the user can retry.
            safeForCapture = true;

            // The catch blocks blank the name, and only a name that passes this check reaches
            // OnPictureAdded. Then UpdateUi(true) plays the flash overlay and the shortcut shows
            // the new thumbnail.
            if (Utilities.IsValid(fileName))
            {
                DebugTrackTime("OnPictureTaken");
                OnPictureAdded(fileName, thumbnailPath);
                DebugTrackTime("UpdateUi");
                UpdateUi(true);
                DebugTrackTime("UpdateGridPreview");
                UpdateGridPreview();
            }
            DebugTrackTime("CaptureFinish");
        }

        public void OnCaptureChanged(CaptureResult capture)
        {
            // Fired through the adapter callback interface; it refreshes the count labels, and the
            // grid when in Grid.
            UpdateUi();
        }

        void UpdateUi(bool animateFlash = false)
        {
            if (animateFlash && flashView != null)
            {
                // A white-flash effect: the overlay is shown at alpha 0, then animated from 0.6
                // down to 0 over 300 ms. It stays visible at alpha 0 until SetState hides it.
                flashView.Alpha = 0;
                flashView.Visibility = ViewStates.Visible;
                var flashAnimation = ValueAnimator.OfFloat(0.6f, 0f);
                flashAnimation.AddUpdateListener(new AnimatorUpdateListener{OnUpdate = animator =>
                {
                    var newValue = (float)animator.AnimatedValue;
                    if (flashView != null)
                        flashView.Alpha = newValue;
                } });
                flashAnimation.SetDuration(300);
                flashAnimation.Start();
            }

            if (imageCountText != null)
                imageCountText.Text = $"+{SelectedCount}";
            if (SelectedCount == 0)
                selectedText.Text = "Select images below";
            else if (SelectedCount == 1)
                selectedText.Text = "One image selected";
            else
                selectedText.Text = $"{SelectedCount} images selected";
            // The adapter is refreshed here only while the grid is on screen. SetState refreshes
            // it when Grid is entered.
            switch (currentState)
            {
                case State.Grid:
                    gridAdapter.Update(captureResults);
                    break;
            }
        }

        void UpdateGridPreview()
        {
            if (gotoGridImage == null || gridAdapter == null)
                return;
            // The shortcut to the grid shows only in Capture, and only once there are images.
            if (currentState != State.Capture || !HasImages)
            {
                gotoGridImage.SetImageURI(null);
                gotoGridLayout.Visibility = ViewStates.Gone;
                return;
            }
           
            gotoGridLayout.Visibility = ViewStates.Visible;
            // Picks the icon in this order: the fresh preview thumbnail, then the adapter's most
            // recent selected URI, then a black background. After a trip through Grid, the
            // thumbnail has been cleared, so the URI branch is used.
            if (latestThumbnail != null)
            {
                gotoGridImage.SetImageBitmap(this.latestThumbnail);
            }
            else if (gridAdapter.MostRecentSelected != null)
            {
                gotoGridImage.SetImageURI(gridAdapter.MostRecentSelected);
            }
            else
            {
                gotoGridImage.SetImageURI(null);
                gotoGridImage.SetBackgroundColor(Color.Black);
            }

            if (imageCountText != null)
                imageCountText.Text = $"+{SelectedCount}";
        }

        #region Camera Helpers

        bool GetCamera()
        {
            // Without permissions, no open is tried. SetState ignores the returned flag and
            // enables capture anyway; OnCapturePress checks permissions again.
            if (!isPermissionsGranted)
            {
                this.Log("GetCamera()-> Couldn't open camera, permissions not granted.");
                return false;
            }

            try
            {
                // If a handle is already held, it is unlocked before camera 0 is opened again.
                if (camera != null)
                {
                    this.Log("GetCamera()-> Already set");
                    UnlockCamera();
                }

                // cameraId is fixed at 0 and also feeds AdjustForCameraRotationDegrees. If Open
                // throws, the old camera value is kept and false is returned.
                cameraId = 0;
                camera = global::Android.Hardware.Camera.Open(cameraId);
                this.Log("GetCamera()-> Camera opened");

                return true;
            }
            catch (Java.Lang.Exception ex)
            {
                this.Log($"GetCamera()-> Couldn't open camera {ex.GetType().ToString()} - {ex.Message}");
            }

            return false;
        }

        void UnlockCamera()
        {
            if (camera == null)
            {
                this.Log("UnlockCamera()-> Camera was null, no reference of camera to unlock");
                return;
            }

            try
            {
                camera.Unlock();
                this.Log("UnlockCamera()-> Unlocked camera");
            }
            catch (Java.Lang.Exception ex)
            {
                this.Log($"UnlockCamera()-> Failed unlocking camera - {ex.GetType().ToString()} - {ex.Message}");
            }
        }

        /// <summary>
        /// Release does not clear the field. SetState sets camera to null right after this call, so
        /// IsCameraAvailable turns false.
        /// </summary>
        void ReleaseCamera()
        {
            if (camera == null)
            {
                this.Log("ReleaseCamera()-> Camera was null, no reference of camera to unlock");
                return;
            }

            try
            {
                camera.Release();
                this.Log("ReleaseCamera()-> Released camera");
            }
            catch (Java.Lang.Exception ex)
            {
                this.Log($"ReleaseCamera-> Failed releasing camera - {ex.GetType().ToString()} - {ex.Message}");
            }
        }

        /// <summary>
        /// Picks two sizes: the capture picture size, limited by the image helper's maximum, and
        /// the preview size closest to the TextureView without exceeding it. StartPreview applies
        /// both.
        /// </summary>
        protected override void SetSupportedSize()
        {
            var parameters = camera.GetParameters();
            var supportedSizes = parameters.SupportedPreviewSizes;
            // Video sizes stand in when no preview sizes are reported. Picture sizes in turn fall
            // back to this list.
            if (supportedSizes == null)
                supportedSizes = parameters.SupportedVideoSizes;

            targetPictureWidth = 0;
            targetPictureHeight = 0;

            var pictureSizes = parameters.SupportedPictureSizes ?? supportedSizes;
            // A maxSize of 0 lifts the limit, and the largest listed size wins.
            var maxSize = imageHelper.GetTargetImageSize(scale);
            if(pictureSizes != null)
            {
                foreach (var size in pictureSizes)
                {
                    // A candidate must beat the current choice in both width and height, and both
                    // sides must be at or under maxSize. Example with maxSize 2048 and sizes
                    // 4000x3000, 1920x1080, 640x480: the first is too big, 1920x1080 is taken, and
                    // 640x480 is not larger, so 1920x1080 stays.
                    if (targetPictureWidth < size.Width && targetPictureHeight < size.Height)
                    {
                        if (maxSize == 0)
                        {
                            targetPictureWidth = size.Width;
                            targetPictureHeight = size.Height;
                        }

                        if (size.Width <= maxSize && size.Height <= maxSize)
                        {
                            targetPictureWidth = size.Width;
                            targetPictureHeight = size.Height;
                        }
                    }
                }
            }

            // Among sizes that fit inside the view, keeps the one with the smallest summed gap.
            // Example for a 1080x1920 view: 720x1280 scores 360+640=1000 and beats 480x640 at
            // 600+1280=1880. If nothing fits, both stay 0 and StartPreview leaves the preview size
            // unchanged.
            int diff = int.MaxValue;
            supportedTargetWidth = 0;
            supportedTargetHeight = 0;

            var targetWidth = previewView.Width;
            var targetHeight = previewView.Height;

            foreach (var size in supportedSizes)
            {
                if (size.Width <= targetWidth && size.Height <= targetHeight)
                {
                    var currentDiff = Math.Abs(size.Width - targetWidth) + Math.Abs(size.Height - targetHeight);
                    if (currentDiff < diff)
                    {
                        diff = currentDiff;
                        supportedTargetWidth = size.Width;
                        supportedTargetHeight = size.Height;
                    }
                }
            }

            this.Log($"SetSupportedSize()-> Chose ({supportedTargetWidth}x{supportedTargetHeight}) for supported camera size, ({targetPictureWidth}x{targetPictureHeight}) for capture");
        }

        protected override void StartPreview(bool updateCamera = true)
        {
            // All four conditions must hold. Otherwise the else branch only logs why and nothing
            // is started.
            if (!isPreviewRunning && IsCameraAvailable && IsSurfaceAvailable && isPermissionsGranted)
            {
                // updateCamera false just restarts a camera that is already configured, as after a
                // capture. True reapplies sizes, focus, flash, texture and orientation.
                if (updateCamera)
                {
                    global::Android.Hardware.Camera.Parameters parameters = camera.GetParameters();
                    // SetSupportedSize reads its own parameter copy. The sizes it stores are
                    // written into this copy afterwards.
                    SetSupportedSize();

                    if (supportedTargetWidth != 0 && supportedTargetHeight != 0)
                    {
                        parameters.SetPreviewSize(supportedTargetWidth, supportedTargetHeight);
                    }

                    if (IsAutoFocusAvailable)
                    {
                        var supportedFocusModes = parameters.SupportedFocusModes;
                        // Continuous picture focus is set only when the camera lists it. Otherwise
                        // the camera's default mode stays, and the tap focus still applies.
                        if (supportedFocusModes.HasItems() && supportedFocusModes.Contains(global::Android.Hardware.Camera.Parameters.FocusModeContinuousPicture))
                            parameters.FocusMode = global::Android.Hardware.Camera.Parameters.FocusModeContinuousPicture;
                    }

                    if (targetPictureWidth > 0 && targetPictureHeight > 0)
                    {
                        parameters.SetPictureSize(targetPictureWidth, targetPictureHeight);
                    }

                    if (IsFlashAvailable)
                    {
                        parameters.FlashMode = flashOn ? global::Android.Hardware.Camera.Parameters.FlashModeOn : global::Android.Hardware.Camera.Parameters.FlashModeOff;
                    }

                    // If the camera rejects the parameter set, OnError is called and the method
                    // returns before the texture is bound or the preview starts.
                    try
                    {
                        camera.SetParameters(parameters);
                    }
                    catch (System.Exception e)
                    {
                        this.Log($"StartPreview()-> Failed setting params, {e.GetType().ToString()} - {e.Message}");
                        OnError(e);
                        return;
                    }

                    camera.SetPreviewTexture(previewView.SurfaceTexture);

                    // The rotation is stored in cameraOrientationDegrees as well as applied, so
                    // other code can reuse the value used for the preview.
                    cameraOrientationDegrees = GetCurrentDisplayOrientationDegrees();
                    camera.SetDisplayOrientation(cameraOrientationDegrees);
                }

                try
                {
                    camera.StartPreview();
                    // Focus taps and capture open up only after StartPreview has returned without
                    // error. On failure both flags keep their old values and the error is tracked.
                    safeForAutoFocus = true;
                    isPreviewRunning = true;

                    this.Log("StartPreview()-> Preview started");
                }
                catch (System.Exception e)
                {
                    TrackingHelper.TrackHandledException(e, new Dictionary<string, string>
                    {
                        { "preview_surface", $"{previewView?.SurfaceTexture}" }
                    });

                    this.Log($"StartPreview()-> Preview failed - {e.Message}");
                }
            }
            else
            {
                var reason = "camera wasn't ready";
                // Only the first matching reason is reported. "camera wasn't ready" covers a
                // missing camera or missing permissions.
                if (isPreviewRunning)
                    reason = "preview already running";
                else if (!isSurfaceAvailable)
                    reason = "surface hasn't been created";
                else if (previewView?.SurfaceTexture == null)
                    reason = "video view isn't ready";

                this.Log($"StartPreview()-> Couldn't start preview, reason: {reason}");
            }
        }

        protected override void StopPreview()
        {
            if (IsCameraAvailable)
            {
                camera.StopPreview();
            }
            // The flag is cleared even without a camera, so the next StartPreview call is not
            // blocked by a stale value.
            isPreviewRunning = false;
        }

        void SaveExif(string path, bool applyOrientation = false, bool isThumbnail = false)
        {
            try
            {
                // The image helper builds the EXIF object for the file. Only the full picture gets
                // an orientation tag, converted by ExifUtils from the same degrees used for the
                // preview.
                var ei = imageHelper.ResolveExif(path, true, true, isThumbnail);
                if (applyOrientation)
                {
                    string angle = ExifUtils.FromRotationDegrees(GetCurrentDisplayOrientationDegrees());
                    ei.SetAttribute(ExifInterface.TagOrientation, angle);
                }
                if (ei != null)
                {
                    ei.SaveAttributes();
                }
            }
            catch (System.Exception ex)
            {
                // EXIF failures are logged and tracked but not rethrown, so saving the picture and
                // the rest of OnPictureTaken still go ahead.
                this.Log($"SaveExif()-> Failed saving exif for {path}, Exception: {ex.Message}");
                var errorDictionary = new Dictionary<string, string>();
                errorDictionary.Add("method", this.GetType().Name);
                errorDictionary.Add("message", ex.Message);
                errorDictionary.Add("path", path);
                TrackingHelper.TrackHandledException(new ImageHelperException("Couldn't save exif attributes."), errorDictionary);
            }
        }

        int GetCurrentDisplayOrientationDegrees()
        {
            var degrees = 0;
            // Maps the display rotation to 0, 90, 180 or 270 degrees. Rotation0 and any other
            // value keep 0.
            switch (WindowManager.DefaultDisplay.Rotation)
            {
                case SurfaceOrientation.Rotation90:
                    degrees = 90;
                    break;
                case SurfaceOrientation.Rotation180:
                    degrees = 180;
                    break;
                case SurfaceOrientation.Rotation270:
                    degrees = 270;
                    break;
            }
            return AdjustForCameraRotationDegrees(degrees);
        }

        int AdjustForCameraRotationDegrees(int degrees)
        {
            int rotation = 0;
            global::Android.Hardware.Camera.CameraInfo info = new global::Android.Hardware.Camera.CameraInfo();
            global::Android.Hardware.Camera.GetCameraInfo(cameraId, info);
            // A front camera is mirrored, so its angle is added and then inverted. Example: sensor
            // 270 and display 90 give (270+90)%360=0, then (360-0)%360=0.
            if (info.Facing == global::Android.Hardware.CameraFacing.Front)
            {
                rotation = (info.Orientation + degrees) % 360;
                rotation = (360 - rotation) % 360;  // compensate the mirror
            }
            else
            {  // back-facing
                // For a back camera the display angle is subtracted. Example: sensor 90 and
                // display 270 give (90-270+360)%360=180. Adding 360 keeps the result from going
                // negative.
                rotation = (info.Orientation - degrees + 360) % 360;
            }
            return rotation;
        }

        #endregion

        #region Switch States 

        public void ToggleGrid(object sender, EventArgs e)
        {
            // Only switches between Capture and Grid. A tap while Disabled does nothing.
            if (currentState == State.Capture)
            {
                SetState(State.Grid);
            }
            else if (currentState == State.Grid)
            {
                SetState(State.Capture);
            }
        }

        void RestoreState(State defaultState)
        {
            // A recorded non-disabled state beats the given default.
            if (lastActiveState != State.Disabled)
            {
                SetState(lastActiveState);
                return;
            }
            SetState(defaultState);
        }

        void SetState(State state)
        {
            this.Log($"Switching from {currentState} to {state}");

            // Navigation controls are disabled up front and enabled again only by the branch for
            // the state being entered.
            if (gotoGridLayout != null)
                gotoGridLayout.Enabled = false;
            if (controlCaptureLayout != null)
                controlCaptureLayout.Enabled = false;
            if (flashView != null)
            {
                flashView.Alpha = 0;
                flashView.Visibility = ViewStates.Gone;
            }

            // Tears down the outgoing state. Leaving Capture stops the preview before releasing
            // the camera and nulls the field. This runs even when the new state is also Capture,
            // which is how a second SetState(Capture) reopens the camera once the surface exists.
            switch (currentState)
            {
                case State.Capture:
                    StopPreview();
                    if (captureButton != null)
                        captureButton.Enabled = false;
                    ReleaseCamera();
                    camera = null;
                    if (gotoGridLayout != null)
                        gotoGridLayout.Enabled = false;
                    ClearThumbnail();
                    break;
                case State.Grid:
                    if (controlCaptureLayout != null)
                        controlCaptureLayout.Enabled = false;
                    break;
            }

            switch (state)
            {
                case State.Capture:
                    // The camera opens here even if the surface is not ready. StopPreview then
                    // clears isPreviewRunning so StartPreview is not skipped as already running.
                    GetCamera();
                    if (captureButton != null)
                        captureButton.Enabled = true;
                    StopPreview();
                    StartPreview();
                    if (gotoGridLayout != null)
                        gotoGridLayout.Enabled = true;

                    break;
                case State.Grid:
                    if (controlCaptureLayout != null)
                        controlCaptureLayout.Enabled = true;
                    if (gridAdapter != null)
                        gridAdapter.Update(captureResults);

                    break;
            }


            // The outgoing state is recorded unless it was Disabled. Capture then pause leaves
            // lastActiveState at Capture for the bundle and OnResume.
            if (currentState != State.Disabled)
                lastActiveState = currentState;
            // currentState is set before UpdateGridPreview and ToggleView, because both read it to
            // decide visibility.
            currentState = state;

            // Fills an empty adapter when captured images exist, so the grid and its shortcut have
            // data even before Grid was ever opened.
            if (gridAdapter != null && !gridAdapter.HasItems && HasImages)
                gridAdapter.Update(captureResults);

            UpdateGridPreview();

            // Each view is shown only in its state, so Disabled hides all of them.
            ToggleView(captureView, State.Capture);
            ToggleView(previewView, State.Capture);
            ToggleView(gridLayout, State.Grid);
            ToggleView(gridView, State.Grid);
            ToggleView(gotoCaptureLayout, State.Grid);
            ToggleView(controlGridLayout, State.Capture);
            ToggleView(controlCaptureLayout, State.Grid);
        }

        void ToggleView(View view, State visibleState)
        {
            if (view == null)
                return;
            view.Visibility = currentState == visibleState ? ViewStates.Visible : ViewStates.Gone;
        }
        #endregion
    }

    /// <summary>
    /// Wraps a C# delegate as a Java animator listener. Deriving from Java.Lang.Object is what lets
    /// the class implement the Java interface.
    /// </summary>
    public class AnimatorUpdateListener : Java.Lang.Object, ValueAnimator.IAnimatorUpdateListener
    {
        public Action<ValueAnimator> OnUpdate { get; set; }


        public void OnAnimationUpdate(ValueAnimator animation)
        {
            // OnUpdate must be set before the animation starts. A null delegate throws a
            // NullReferenceException on the first frame.
            this.OnUpdate(animation);
        }
    }
}
