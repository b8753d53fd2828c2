/*
 * Runs a panorama capture screen on the legacy Android camera API. It shows a live preview on a
 * TextureView and guides the user with accelerometer and rotation-vector readings so each shot
 * keeps the pitch, roll and facing of the previous one. Each capture pauses the preview, takes a
 * downscaled snapshot for the horizontal guide strip and appends a pose entry to a JSON log on
 * external storage. The JPEG is written to app storage in OnPictureTaken, which then restarts the
 * preview. The saved file names are returned to the caller through the activity result. Camera
 * ownership follows the lifecycle: opened once the surface texture exists, released on pause or
 * surface loss.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Hardware;
using Android.Hardware.Camera2;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Survey.Helper;
using File = Java.IO.File;
using FileOutputStream = Java.IO.FileOutputStream;
using Uri = Android.Net.Uri;
using static Android.Provider.MediaStore.Images;

namespace talraRel.Android
{
    /// <summary>
    /// Portrait is fixed, and the listed configuration changes are handled without recreating the
    /// activity, so the open camera, captured thumbnails and file list survive keyboard,
    /// screen-size and layout-direction changes.
    /// </summary>
    [Activity(Label = "Panoramic"
              , ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize | ConfigChanges.LayoutDirection
              , Icon = "@drawable/Icon"
              , ScreenOrientation = ScreenOrientation.Portrait
              , Name = "com.survey.android.PanoramicActivity")]
	public class PanoramicActivity : Activity, TextureView.ISurfaceTextureListener, View.IOnTouchListener, ISensorEventListener, global::Android.Hardware.Camera.IPictureCallback
    {
        /// <summary>
        /// Intent extra keys: the two ids are read in OnCreate and go into every file name, and
        /// DATA_IMAGE_FILES carries the saved file names back to the caller.
        /// </summary>
        public static string DATA_QUESTION_ID = "dataQuestionId";
        public static string DATA_PLACE_ID = "dataPlaceid";
        public static string DATA_IMAGE_FILES = "dataImageFiles";

        /// <summary>
        /// Parent folder under external storage for the per-run JSON pose log, not for the JPEGs
        /// themselves.
        /// </summary>
        public const string SAVE_FOLDER = "/linear_pano";
        /// <summary>
        /// Fraction of a thumbnail's width that each later thumbnail overlaps its left neighbour in
        /// the guide, applied as a negative left margin in OnGuidePaddingChanged.
        /// </summary>
        public const float TARGET_OVERLAP = 0.3f;
        public const float TARGET_ROLL = 0.0f;
        /// <summary>
        /// Tolerances in radians that the live pose may drift from the last capture's pose before a
        /// correction hint is written; 0.09 rad is about 5.2 degrees.
        /// </summary>
        public const float MARGIN_PITCH = 0.09f;
        public const float MARGIN_ROLL = 0.07f;
        public const float MARGIN_FACING = 0.07f;

        /// <summary>
        /// Scale of the guide snapshot relative to the preview view; it also sets the maximum guide
        /// padding through GetMaxGuidePadding.
        /// </summary>
        const float sPreviewQuality = 0.3f;
        const float sOverlayOpacity = 0.6f;
        const bool sCorrectOrientation = false;
        /// <summary>
        /// Sentinel for "no reference angle yet"; 100 is outside any angle the sensors or
        /// trigonometry here produce, so comparisons against it are unambiguous.
        /// </summary>
        const float sInvalidRadians = 100f;
        const bool sUseExternalFolder = false;
        const bool sUseGuides = false;

        SensorManager sensorManager;
        global::Android.Hardware.Sensor accelerometer;
        /// <summary>
        /// Despite its name, OnCreate fills this with the rotation-vector sensor, and its readings
        /// are what GetDeviceOrientationVector returns.
        /// </summary>
        global::Android.Hardware.Sensor magnetometer;

        TextureView previewView;
        HorizontalScrollView guideScroll;
        View guidePadding;
        View guideController;
        View guideBackground;
        LinearLayout tiltLayout;
        RelativeLayout imageContainer;
        LinearLayout captureLayout;
        ImageView captureButton;
        PanoramicState state;
        TextView tiltText;
        TextView cancelText;
        TextView finishText;
        TextView logText;

        int cameraId = 0;
        global::Android.Hardware.Camera camera;
        int supportedTargetWidth;
        int supportedTargetHeight;
        int targetPictureWidth;
        int targetPictureHeight;
        bool isPreviewRunning = false;
        bool isSurfaceCreated;
        /// <summary>
        /// Cleared when a capture starts and set again in OnPictureTaken, so a second tap cannot
        /// call TakePicture while the previous picture is still being delivered.
        /// </summary>
        bool safeForCapture = true;
        bool isTiltInRange = false;
        bool hasImages = false;
        /// <summary>
        /// Reference pose from the most recent capture; both stay at the sentinel until the first
        /// capture, which keeps the pitch and facing checks in OnSensorChanged switched off until
        /// then.
        /// </summary>
        float lastRotationRadians = sInvalidRadians;
        float lastPitchRadians = sInvalidRadians;
        float[] lastAccelerometerVector;
        float[] lastMagnetometerVector;
        /// <summary>
        /// Display orientation last applied to the camera in StartPreview, kept for UpdateExif.
        /// </summary>
        int cameraOrientationDegrees;
        List<ValueAnimator> animations = new List<ValueAnimator>();
        List<ImageView> images = new List<ImageView>();
        List<string> imageFiles = new List<string>();
        List<PanoImageEntry> imageEntries = new List<PanoImageEntry>();
        /// <summary>
        /// UTC timestamp fixed when the activity object is constructed, so every log write in one
        /// run goes to the same subfolder.
        /// </summary>
        string sequenceFolder = $"/{DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss")}";

        ImageHelper_Android imageHelper;
        string questionId;
        string placeId;

        /// <summary>
        /// Both values are fixed per activity instance, so all images of one run share the same
        /// time and guid parts of their file names.
        /// </summary>
        DateTime creationTime = DateTime.UtcNow;
        string guid = Guid.NewGuid().ToString();

        public List<string> logEntries = new List<string>();

        protected override void OnCreate(Bundle bundle)
        {
            // Window features must be requested before any content view is set, so this call has
            // to stay ahead of SetContentView.
            RequestWindowFeature(WindowFeatures.NoTitle);
            base.OnCreate(bundle);
            imageHelper = new ImageHelper_Android();
            if (Intent != null)
            {
                questionId = Intent.GetStringExtra(DATA_QUESTION_ID);
                placeId = Intent.GetStringExtra(DATA_PLACE_ID);
            }

            sensorManager = (SensorManager) GetSystemService(Context.SensorService);
            if (sensorManager != null)
            {
                accelerometer = sensorManager.GetDefaultSensor(SensorType.Accelerometer);
                // The rotation-vector sensor is stored in the field named magnetometer;
                // OnSensorChanged tells the two apart by sensor type, not by field.
                magnetometer = sensorManager.GetDefaultSensor(SensorType.RotationVector);
            }

            SetContentView(Resource.Layout.panoramic);
            previewView = FindViewById<TextureView>(Resource.Id.previewView);
            guideScroll = FindViewById<HorizontalScrollView>(Resource.Id.guideScroll);
            captureButton = FindViewById<ImageView>(Resource.Id.captureButtonView);
            guidePadding = FindViewById<View>(Resource.Id.guidePadding);
            guideController = FindViewById<View>(Resource.Id.guideController);
            imageContainer = FindViewById<RelativeLayout>(Resource.Id.guideImages);
            captureLayout = FindViewById<LinearLayout>(Resource.Id.captureLayout);
            guideBackground = FindViewById<View>(Resource.Id.guideBackground);
            tiltLayout = FindViewById<LinearLayout>(Resource.Id.tiltLayout);
            tiltText = FindViewById<TextView>(Resource.Id.tiltText);
            cancelText = FindViewById<TextView>(Resource.Id.cancelBtn);
            finishText = FindViewById<TextView>(Resource.Id.finishBtn);
            // logText is only another reference to the tilt text view.
            logText = tiltText;
            tiltLayout.Visibility = ViewStates.Gone;

            guideController.SetOnTouchListener(this);

            previewView.KeepScreenOn = true;
            previewView.SurfaceTextureListener = this;

            captureButton.Click += OnCapturePress;
            // Stays disabled until OnSurfaceTextureAvailable has opened the camera, because
            // OnCapturePress calls into the camera directly.
            captureButton.Enabled = false;
            cancelText.Click += OnCancelPress;
            finishText.Click += OnFinishPress;

            // Initial state must be CAPTURE, since OnCapturePress ignores taps in any other state.
            SetState(PanoramicState.CAPTURE);
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (sensorManager != null)
            {
                sensorManager.UnregisterListener(this);
            }
            // The camera is a shared system resource, so it is stopped and released on every
            // pause; clearing the field lets OnResume or OnSurfaceTextureAvailable open it again.
            StopPreview();
            ReleaseCamera();
            camera = null;
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (sensorManager != null)
            {
                if (accelerometer != null) sensorManager.RegisterListener(this, accelerometer, SensorDelay.Ui);
                if (magnetometer != null) sensorManager.RegisterListener(this, magnetometer, SensorDelay.Ui);
            }
            // The camera is reopened here only if the surface already exists; on a first start the
            // surface arrives later, and OnSurfaceTextureAvailable opens it instead.
            if (isSurfaceCreated && camera == null && GetCamera())
            {
                safeForCapture = true;
            }
            // StartPreview does nothing when there is no surface or camera, so calling it
            // unconditionally is harmless.
            StartPreview();
        }

        public void OnCancelPress(object sender, EventArgs e)
        {
            // Overrides any Ok result that OnPictureTaken already set, so the caller sees a cancel
            // even after captures.
            SetResult(Result.Canceled);
            if (sensorManager != null && accelerometer != null)
            {
                sensorManager.UnregisterListener(this);
            }
            StopPreview();
            Finish();
        }

        public void OnFinishPress(object sender, EventArgs e)
        {
            // No result is set here; the caller receives whatever OnPictureTaken last set (Ok plus
            // the file list) or the default if nothing was captured.
            if (sensorManager != null && accelerometer != null)
            {
                sensorManager.UnregisterListener(this);
            }
            StopPreview();
            Finish();
        }

        public void OnCapturePress(object sender, EventArgs e)
        {
            // Rejects taps outside capture state, before the preview is running, or while a
            // previous picture is still pending.
            if (state != PanoramicState.CAPTURE || !isPreviewRunning || previewView == null || !safeForCapture) return;

            safeForCapture = false;

            // Record the device orientation in the x-axis.
            if (lastAccelerometerVector != null)
            {
                float[] accelerometerVector = new float[3];
                lastAccelerometerVector.CopyTo(accelerometerVector, 0);
                // The raw gravity vector is scaled to unit length so its z component is the cosine
                // of the angle to the screen normal; for example (0, 9.8, 0) becomes (0, 1, 0).
                double magnitude = Math.Sqrt(accelerometerVector[0] * accelerometerVector[0] + accelerometerVector[1] * accelerometerVector[1] + accelerometerVector[2] * accelerometerVector[2]);
                accelerometerVector[0] = (float)(accelerometerVector[0] / magnitude);
                accelerometerVector[1] = (float)(accelerometerVector[1] / magnitude);
                accelerometerVector[2] = (float)(accelerometerVector[2] / magnitude);
                // Pitch is 0 with the phone flat and screen up, and about 1.571 (pi/2) when held
                // upright; this becomes the reference for later pitch checks.
                lastPitchRadians = (float)Math.Acos(accelerometerVector[2]);
            }
            float[] orientationVector = GetDeviceOrientationVector();
            // Third value of the rotation-vector reading becomes the facing reference; it stays at
            // the sentinel if either sensor has not reported yet.
            lastRotationRadians = orientationVector == null ? sInvalidRadians : orientationVector[2];

            // Snapshot bitmap at 30% of the preview size, for example 1080x1920 becomes 324x576,
            // using the 16-bit RGB565 format to keep each thumbnail small.
            Bitmap screenshot = Bitmap.CreateBitmap((int)(previewView.Width * sPreviewQuality), (int)(previewView.Height * sPreviewQuality), Bitmap.Config.Rgb565);
            // Prepare space for the current capture in the Guide.
            var guideLayout = (RelativeLayout.LayoutParams) guidePadding.LayoutParameters;
            // Padding is collapsed to zero so the new thumbnail lands at the right edge of the
            // strip; the animation below widens it again.
            guideLayout.Width = 0;
            guidePadding.LayoutParameters = guideLayout;
            guidePadding.RequestLayout();

            hasImages = true;
            // Runs before the thumbnail is added, so the log entry is named from the image count
            // before this capture: the first capture is logged as image-0.jpg.
            InsertLogEntry();
            // Get the snapshot for the Guide.
            previewView.GetBitmap(screenshot);

            // Build an image frame for the current capture for the Guide.
            ImageView imageView = new ImageView(this);
            imageView.SetAdjustViewBounds(true);
            imageView.SetImageBitmap(screenshot);
            // Ids start at 1000 and rise by one per image so the next thumbnail can be laid out
            // RightOf this one.
            imageView.Id = 1000 + images.Count;
            imageContainer.AddView(imageView);
            images.Add(imageView);

            // Capture an image!
            camera.TakePicture(null, null, this);
            // The legacy camera stops its preview once a picture is taken, so the flag is cleared
            // here and OnPictureTaken restarts the preview.
            isPreviewRunning = false;

            // Make the Guide target the image for sizing.
            var imageLayout = (RelativeLayout.LayoutParams) imageView.LayoutParameters;
            imageLayout.Width = previewView.Width;
            imageLayout.Height = previewView.Height;
            // Only the first thumbnail sits at the container's left edge; each later one is
            // anchored to the right of the one before it.
            if (images.Count > 1)
            {
                var prevImage = images[images.Count - 2];
                imageLayout.AddRule(LayoutRules.RightOf, prevImage.Id);
            }
            imageView.LayoutParameters = imageLayout;
            // Scrolls the guide so the newest thumbnail is in view.
            guideScroll.FullScroll(FocusSearchDirection.Right);

            // Animated blend the masking and overlay away so the image is visible
            guideBackground.Alpha = 1f;
            guideScroll.Alpha = 1f;
            // Over 700 ms the padding grows from 0 to its maximum, the background fades out and
            // the strip fades to no less than 60% opacity.
            ValueAnimator overlayHideAnimation = ValueAnimator.OfFloat(0f, 1f);
            overlayHideAnimation.AddUpdateListener(new AnimatorUpdateListener
            {
                OnUpdate = (animator) =>
                {
                    float percent = (float)animator.AnimatedValue;
                    int guidePadding = (int)(GetMaxGuidePadding() * percent);
                    // Passes true so this frame-by-frame padding change skips
                    // OnGuidePaddingChanged and its resizing of every thumbnail.
                    SetGuidePadding(guidePadding, true);
                    guideBackground.Alpha = 1 - percent;
                    guideScroll.Alpha = Math.Max(sOverlayOpacity, 1 - percent);
                }
            });
            overlayHideAnimation.SetInterpolator(new DecelerateInterpolator(0.5f));
            overlayHideAnimation.SetDuration(700);
            overlayHideAnimation.Start();
        }

        public void OnPictureTaken(byte[] data, global::Android.Hardware.Camera camera)
        {
            // Save the image when we take it.

            File outputFile = GetOutputMediaFile(images.Count) as File;

            // When the file cannot be created, the result is left untouched, but the preview is
            // still restarted and capture is allowed again below.
            if (outputFile != null)
            {
                try
                {
                    using (FileOutputStream fileOut = new FileOutputStream(outputFile))
                    {
                        fileOut.Write(data);
                        fileOut.Flush();
                    }
                    SaveExif(outputFile.AbsolutePath, true);
                    // The name is recorded only after the bytes are written; if the write throws,
                    // the exception is swallowed and the image is missing from the result list.
                    imageFiles.Add(outputFile.Name);
                    outputFile.Dispose();
                }
                catch (Java.IO.FileNotFoundException e)
                {
                    e.ToString();
                }
                catch (Java.IO.IOException e)
                {
                    e.ToString();
                }

                // The result is replaced after every picture with the full list so far, so Finish
                // at any point returns every file saved up to then.
                Intent result = new Intent();
                result.PutExtra(DATA_IMAGE_FILES, imageFiles.ToArray());
                SetResult(Result.Ok, result);
            }
            // Restarts the preview that TakePicture stopped; it must happen before safeForCapture
            // is set again, or the next tap would fail the preview check.
            if (!isPreviewRunning)
            {
                StartPreview();
            }
            safeForCapture = true;
            // The 500 ms animator only serves as a delay: when it reaches its end value the strip
            // is scrolled fully right once more, after the layout changes from this capture have
            // settled.
            ValueAnimator scrollAnimator = ValueAnimator.OfFloat(0f, 1f);
            scrollAnimator.AddUpdateListener(new AnimatorUpdateListener
            {
                OnUpdate = (animator) =>
                {
                    float percent = (float)animator.AnimatedValue;
                    if (percent == 1f)
                    {
                        guideScroll.FullScroll(FocusSearchDirection.Right);
                    }
                }
            });
            scrollAnimator.SetDuration(500);
            scrollAnimator.Start();
        }

        void UpdateExif(string imagePath)
        {
            ExifInterface exif = new ExifInterface(imagePath);
            if (exif == null)
            {
                return;
            }
            // Adds 270 and wraps at 360: a stored orientation of 90 becomes 0, and 0 becomes 270.
            int rotation = Math.Abs(cameraOrientationDegrees + 270) % 360;
            exif.SetAttribute("Orientation", ExifUtils.FromRotationDegrees(rotation));
        }

        /// <summary>
        /// Returns a bitmap rotated by the given degrees around the origin, with filtering enabled;
        /// the rotation matrix determines the resulting size.
        /// </summary>
        public static Bitmap rotate(Bitmap bitmap, int degree)
        {
            int w = bitmap.Width;
            int h = bitmap.Height;

            Matrix mtx = new Matrix();
            mtx.SetRotate(degree);
            return Bitmap.CreateBitmap(bitmap, 0, 0, w, h, mtx, true);
        }

        private File GetOutputMediaFile(int sequenceNumber)
        {
            // Combines question, user, place, run time (spaces, slashes and colons replaced by
            // underscores), run guid and a four-digit index. OnPictureTaken passes the count after
            // the thumbnail is added, so the first image ends in _i-0001.
            string fileName = $"q-{questionId}_u-{App.User._id}_p-{placeId}_t-{creationTime.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_")}_r-{guid}" + $"_i-{sequenceNumber.ToString("D4")}.jpg";
            // Images go to the app's internal files directory, separate from the external folder
            // that holds the JSON log.
            return new File(FilesDir, fileName);
        }

        void InsertLogEntry()
        {
            float[] vector = new float[3];
            float[] accelerometerVector = new float[3];
            // Without a three-value accelerometer reading, the zero vector has zero magnitude, so
            // the division below yields NaN and the logged pitch and roll are NaN.
            if (lastAccelerometerVector != null && lastAccelerometerVector.Length == 3)
            {
                lastAccelerometerVector.CopyTo(vector, 0);
                lastAccelerometerVector.CopyTo(accelerometerVector, 0);
            }
            else
            {
                vector[0] = vector[1] = vector[2] = 0f;
            }
            double magnitude = Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
            vector[0] = (float)(vector[0] / magnitude);
            vector[1] = (float)(vector[1] / magnitude);
            vector[2] = (float)(vector[2] / magnitude);
            // Pitch is measured from the screen normal and roll is the sideways lean of the unit
            // gravity vector; holding the phone upright and level gives about pi/2 and 0.
            double pitchRadians = Math.Acos(vector[2]);
            double rollRadians = Math.Asin(vector[0]);

            // The facing and magnetometer fields hold the values OnCapturePress just stored from
            // the rotation-vector sensor; the magnetometer field is the live array itself, not a
            // copy.
            PanoImageEntry entry = new PanoImageEntry
            {
                file_name = $"image-{images.Count}.jpg",
                pitch_radians = pitchRadians,
                roll_radians = rollRadians,
                facing_radians = lastRotationRadians,
                magnetometer_vector = lastMagnetometerVector,
                accelerometer_vector = accelerometerVector
            };
            imageEntries.Add(entry);

            // File I/O runs off the UI thread. Each call rewrites the whole log with every entry
            // so far, so the file always holds the complete sequence.
            Task.Run(() =>
            {
                // Path is external storage root, then /linear_pano, then the per-run timestamp
                // folder.
                using (File dir = new File(global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + SAVE_FOLDER + sequenceFolder))
                {
                    // The log is written only if the folder already exists or can be created;
                    // otherwise this capture writes nothing.
                    if (dir.Exists() || dir.Mkdirs())
                    {
                        using (File logFile = new File(dir + File.Separator + "sequence_info.json"))
                        {
                            PanoLog panoLog = new PanoLog
                            {
                                images = imageEntries
                            };
                            // Property names of PanoLog and PanoImageEntry become the JSON keys,
                            // along with the four tolerance constants.
                            string json = Newtonsoft.Json.JsonConvert.SerializeObject(panoLog);
                            try
                            {
                                using (FileOutputStream fos = new FileOutputStream(logFile))
                                {
                                    // As Android writes UTF-16 chars to file, we need to allocation twice the buffer
                                    byte[] data = new byte[json.Length * sizeof(char)];
                                    // Copies the raw UTF-16 code units of the string, two bytes
                                    // per char and no byte-order mark; a 100-char JSON string
                                    // becomes 200 bytes.
                                    System.Buffer.BlockCopy(json.ToCharArray(), 0, data, 0, data.Length);
                                    fos.Write(data);
                                }
                            }
                            catch (Java.IO.FileNotFoundException e)
                            {
                                e.ToString();
                            }
                            catch (Java.IO.IOException e)
                            {
                                e.ToString();
                            }
                        }
                    }
                }
            });
            
        }

        /// <summary>
        /// A horizontal drag either scrolls the thumbnails or, once the padding is open, widens and
        /// narrows it; every event is consumed so the view underneath never sees it.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            // Before the first capture there is nothing to scroll, so touches are swallowed.
            if (!hasImages) return true;
            if (e.Action == MotionEventActions.Down)
            {
                lastX = e.GetX();
            }
            else
            {
                // With zero padding the drag scrolls the strip; with padding open the same drag
                // resizes the padding instead.
                int currentPadding = guidePadding.Width;
                int maxPadding = GetMaxGuidePadding();
                float dx = e.GetX() - lastX;
                if (currentPadding == 0)
                {
                    // A leftward drag longer than the scroll left over turns the excess into
                    // padding; with 100 px remaining and dx of -150, the padding becomes 50,
                    // capped at the maximum.
                    if (dx < 0 && Math.Abs(dx) >= GetGuideScrollRemaining())
                    {
                        // "Push" the guideScroll left to the right-most side.
                        guideScroll.FullScroll(FocusSearchDirection.Right);
                        // Modify the padding so the remaining scroll distance equals the distanceDX
                        SetGuidePadding(Math.Min((int)Math.Abs(dx) - GetGuideScrollRemaining(), GetMaxGuidePadding()));
                    }
                    else
                    {
                        // Content moves opposite to the finger, hence the negated dx.
                        guideScroll.ScrollBy(-(int)dx, 0);
                    }
                    lastX = e.GetX();
                    return true;
                }
                // Dragging left opens the padding toward its maximum; dragging right closes it
                // toward zero.
                if (dx < 0)
                {
                    if (currentPadding < maxPadding)
                    {
                        // Clamps at the maximum: with a maximum of 756, current 700 and dx of -80,
                        // 780 passes the limit, so the padding is set to 756.
                        if (currentPadding + Math.Abs(dx) >= maxPadding)
                        {
                            SetGuidePadding(maxPadding);
                            OnGuidePaddingMax();
                        }
                        else
                        {
                            SetGuidePadding(currentPadding + (int)Math.Abs(dx));
                        }
                    }
                }
                else
                {
                    if (currentPadding > 0)
                    {
                        // Closing fully returns to capture state through OnGuidePaddingMin.
                        if (currentPadding - Math.Abs(dx) <= 0)
                        {
                            SetGuidePadding(0);
                            OnGuidePaddingMin();
                        }
                        else
                        {
                            SetGuidePadding(currentPadding - (int)Math.Abs(dx));
                        }
                    }
                }
                lastX = e.GetX();
                return true;
            }
            return true;
        }

        void SetGuidePadding(int padding, bool ignoreChangeBroadcast = false)
        {
            var guideLayout = (RelativeLayout.LayoutParams)guidePadding.LayoutParameters;
            guideLayout.Width = padding;
            guidePadding.LayoutParameters = guideLayout;
            guidePadding.RequestLayout();
            // Fraction of the maximum padding, for example 378 of 756 gives 0.5, which drives the
            // fades and scaling in OnGuidePaddingChanged.
            float percentOfMax = padding == 0 ? 0 : (float)padding / (float)GetMaxGuidePadding();
            if (!ignoreChangeBroadcast) OnGuidePaddingChanged(percentOfMax);
            // Keeps the newest thumbnail pinned to the right while the padding width changes.
            guideScroll.FullScroll(FocusSearchDirection.Right);
        }

        /// <summary>
        /// The guide closing completely is what puts the screen back into capture state.
        /// </summary>
        void OnGuidePaddingMin()
        {
            SetState(PanoramicState.CAPTURE);
        }

        void OnGuidePaddingMax()
        {

        }

        void OnGuidePaddingChanged(float percentOfMax)
        {
            // The 0.1 exponent keeps the background nearly opaque until the padding is almost at
            // its maximum: 0.5 gives about 0.93, and 1 gives 0.
            guideBackground.Alpha = Math.Min(1, (float)Math.Pow(1 - percentOfMax, 0.1f));
            // Thumbnails never shrink below 65% of the preview size; squaring only takes over
            // above about 0.81 of the maximum padding, for example 0.9 gives 0.81.
            float scale = Math.Max(0.65f, (float)Math.Pow(percentOfMax, 2));
            var guideLayout = (RelativeLayout.LayoutParams)guideScroll.LayoutParameters;
            guideLayout.Height = (int)(previewView.Height * scale);
            guideScroll.Alpha = Math.Max(sOverlayOpacity, Math.Min(1f, (float)Math.Pow(1 - percentOfMax, 0.1f)));
            guideScroll.LayoutParameters = guideLayout;
            // The tenth power hides the capture controls until the guide is nearly fully open: 0.5
            // gives about 0.001, while 1 gives full opacity.
            captureLayout.Alpha = (float)Math.Pow(percentOfMax, 10);
            for (int i = 0; i < images.Count; i++)
            {
                var curImage = images[i];
                var subImageLayout = (RelativeLayout.LayoutParams)curImage.LayoutParameters;
                subImageLayout.Width = (int)(previewView.Width * scale);
                subImageLayout.Height = (int)(previewView.Height * scale);
                if (i > 0)
                {
                    // The negative margin makes each thumbnail overlap its neighbour by
                    // TARGET_OVERLAP of its width: 702 px wide gives a margin of -210.
                    subImageLayout.LeftMargin = (int)(-subImageLayout.Width * TARGET_OVERLAP);
                }
                else
                {
                    subImageLayout.LeftMargin = 0;
                }
                curImage.LayoutParameters = subImageLayout;
            }
        }

        /// <summary>
        /// Seventy percent of the preview width, for example 1080 - 324 = 756.
        /// </summary>
        int GetMaxGuidePadding()
        {
            return previewView.Width - (int)(sPreviewQuality * previewView.Width);
        }

        /// <summary>
        /// Scrollable distance still to the right: content 3000 wide, scrolled 1500, viewport 1080
        /// leaves 420.
        /// </summary>
        int GetGuideScrollRemaining()
        {
            return imageContainer.Width - guideScroll.ScrollX - guideScroll.Width;
        }

        /// <summary>
        /// Stores the state and then calls the change hook, which has an empty body.
        /// </summary>
        void SetState(PanoramicState state)
        {
            this.state = state;
            OnStateChange();
        }

        void OnStateChange()
        {

        }

        float lastX;

        /// <summary>
        /// Bridges a C# lambda to the Java animator listener interface; deriving from
        /// Java.Lang.Object is what lets Xamarin pass it to Java.
        /// </summary>
        class AnimatorUpdateListener : Java.Lang.Object, ValueAnimator.IAnimatorUpdateListener
        {
            public Action<ValueAnimator> OnUpdate { get; set; }

            public void OnAnimationUpdate(ValueAnimator animation)
            {
                OnUpdate?.Invoke(animation);
            }
        }

        /// <summary>
        /// Opens camera 0 and returns whether it succeeded. Any already-held camera is unlocked
        /// first, not released, and the field is then replaced.
        /// </summary>
        bool GetCamera()
        {
            try
            {
                if (camera != null)
                {
                    LogStatus("GetCamera-> Already set");
                    UnlockCamera();
                }
                cameraId = 0; // CAM_ID_BACK;
                camera = global::Android.Hardware.Camera.Open(cameraId);
                LogStatus("GetCamera-> Grabbed camera");
                return true;
            }
            catch (Java.Lang.Exception e)
            {
                LogStatus("GetCamera-> Failed grabbing camera");
            }
            // Reached only when Open throws; the camera field keeps whatever it held before the
            // call.
            return false;
        }

        void UnlockCamera()
        {
            if (camera == null)
            {
                LogStatus("UnlockCamera-> Camera was null");
                return;
            }
            try
            {
                camera.Unlock();
                LogStatus("UnlockCamera-> Unlocked camera");
            }
            catch (Java.Lang.Exception e)
            {
                LogStatus("UnlockCamera-> Failed unlock");
            }
        }

        /// <summary>
        /// Callers set the camera field to null themselves after this call.
        /// </summary>
        void ReleaseCamera()
        {
            if (camera == null)
            {
                LogStatus("ReleaseCamera-> Camera was null");
                return;
            }
            try
            {
                camera.Release();
                LogStatus("ReleaseCamera-> Released camera");
            }
            catch (Java.Lang.Exception e)
            {
                LogStatus("UnlockCamera-> Failed release");
            }
        }

        /// <summary>
        /// Chooses two sizes. For the picture, it picks the largest size that beats the current
        /// best in both width and height. For the preview, it picks the size closest to the target
        /// by summed width and height difference within the maximums.
        /// </summary>
        void SetSupportedSize(int targetWidth = 0, int targetHeight = 0, int maxWidth = int.MaxValue, int maxHeight = int.MaxValue)
        {
            global::Android.Hardware.Camera.Parameters cameraParams = camera.GetParameters();
            var supportedPreviewSizes = cameraParams.SupportedPreviewSizes
                                        ?? cameraParams.SupportedVideoSizes;
            // Get target (picture) size.
            targetPictureWidth = 0;
            targetPictureHeight = 0;
            // Falls back to the preview sizes when the picture size list is null.
            var supportedPictureSizes = cameraParams.SupportedPictureSizes ?? cameraParams.SupportedPreviewSizes ?? cameraParams.SupportedPreviewSizes;
            if (supportedPictureSizes != null)
            {
                foreach (global::Android.Hardware.Camera.Size size in supportedPictureSizes)
                {
                    // Order matters: from 4000x3000 then 4032x2268, the second is skipped because
                    // its height is smaller, so 4000x3000 is kept.
                    if (targetPictureWidth < size.Width && targetPictureHeight < size.Height)
                    {
                        targetPictureWidth = size.Width;
                        targetPictureHeight = size.Height;
                    }
                }
            }

            //See if the current (supported) parameters are presents and Set the best match
            int bestWidth = int.MaxValue;
            supportedTargetWidth = 0;
            supportedTargetHeight = 0;
            // Sizes larger than the maximums are skipped. For a 1920x1080 target, 1920x1080 scores
            // 0 and 1280x720 scores 1000. If nothing fits, both fields stay 0.
            foreach (global::Android.Hardware.Camera.Size choice in supportedPreviewSizes)
            {
                if (choice.Width > maxWidth || choice.Height > maxHeight) continue;

                // Calculate the difference between target and choice.
                int difference = Java.Lang.Math.Abs(choice.Width - targetWidth) + Java.Lang.Math.Abs(choice.Height - targetHeight);
                // bestWidth actually holds the smallest difference found so far, not a width.
                if (difference < bestWidth)
                {
                    bestWidth = difference;
                    supportedTargetWidth = choice.Width;
                    supportedTargetHeight = choice.Height;
                }

            }
        }

        public void OnSurfaceTextureUpdated(SurfaceTexture texture)
        {
        }

        /// <summary>
        /// The preview is restarted so StartPreview recomputes the preview size for the new
        /// dimensions.
        /// </summary>
        public void OnSurfaceTextureSizeChanged(SurfaceTexture texture, int width, int height)
        {
            LogStatus("OnSurfaceTextureSizeChanged");
            StopPreview();
            StartPreview();
        }

        /// <summary>
        /// The surface is now usable, so the camera is opened, capture is enabled and the preview
        /// is restarted from a stopped state.
        /// </summary>
        public void OnSurfaceTextureAvailable(SurfaceTexture surfaceTexture, int width, int height)
        {
            LogStatus("OnSurfaceTextureAvailable");
            isSurfaceCreated = true;
            GetCamera();
            captureButton.Enabled = true;
            StopPreview();
            StartPreview();
        }

        public bool OnSurfaceTextureDestroyed(SurfaceTexture surfaceTexture)
        {
            LogStatus("OnSurfaceTextureDestroyed");
            isSurfaceCreated = false;
            captureButton.Enabled = false;
            ReleaseCamera();
            camera = null;
            // Returning false leaves releasing the SurfaceTexture to the app rather than to the
            // TextureView.
            return false;
        }

        /// <summary>
        /// Runs only when the preview is stopped, the surface exists and a camera is held;
        /// StopPreview must run first to force new parameters.
        /// </summary>
        void StartPreview()
        {
            if (!isPreviewRunning)
            {
                if (isSurfaceCreated && camera != null)
                {
                    if (previewView?.SurfaceTexture != null)
                    {
                        global::Android.Hardware.Camera.Parameters cameraParams = camera.GetParameters();
                        // Set view size.

                        int displayDegrees = GetCurrentDisplayOrientationDegrees();
                        // A returned angle of 90 or 270 means the camera's frame is rotated
                        // relative to the view. Width and height are swapped so sizes compare in
                        // camera orientation: a portrait 1080x1920 view with a 90-degree value
                        // becomes a 1920x1080 target.
                        bool swapSize = displayDegrees == 90 || displayDegrees == 270;
                        int viewWidth = swapSize ? previewView.Height : previewView.Width;
                        int viewHeight = swapSize ? previewView.Width : previewView.Height;
                        SetSupportedSize(viewWidth, viewHeight, viewWidth, viewHeight);
                        // Set parameters if we have valid supported dimensions.
                        if (supportedTargetWidth != 0 && supportedTargetHeight != 0)
                        {
                            // The preview size is left at the camera default when no supported
                            // size fit within the view.
                            cameraParams.SetPreviewSize(supportedTargetWidth, supportedTargetHeight);
                        }

                        // Set continuous focus on CAM_ID_BACK cams when able.
                        if (PackageManager.HasSystemFeature(global::Android.Content.PM.PackageManager.FeatureCameraAutofocus)
                            && cameraParams.SupportedFocusModes.HasItems()
                            && cameraParams.SupportedFocusModes.Contains("continuous-picture"))
                        {
                            // Continuous-picture focus is used only when the device reports
                            // autofocus and lists that mode.
                            cameraParams.FocusMode = "continuous-picture";
                        }
                        // Set the target picture size (we'll resample it later)
                        if (targetPictureWidth > 0 && targetPictureHeight > 0)
                        {
                            // The largest supported still size is requested whenever one was
                            // found.
                            cameraParams.SetPictureSize(targetPictureWidth, targetPictureHeight);
                        }

                        try
                        {
                            // On failure the chosen sizes, view size, rotation, focus support and
                            // every supported preview and video size are reported, and the
                            // exception is rethrown, so the preview does not start.
                            camera.SetParameters(cameraParams);
                        }
                        catch (Exception e)
                        {
                            Dictionary<string, string> parameterInfo = new Dictionary<string, string> { { "cam_id", this.cameraId.ToString() }, { "target_width", this.supportedTargetWidth.ToString() }, { "target_height", this.supportedTargetHeight.ToString() }, { "view_width", this.previewView.Width.ToString() }, { "view_height", this.previewView.Height.ToString() }, { "rotation", this.AdjustForCameraRotationDegrees(0).ToString() }, { "supports_focus", (cameraParams.SupportedFocusModes.HasItems() && cameraParams.SupportedFocusModes.Contains("continuous-picture")).ToString() },  { "focus_mode", cameraParams.FocusMode } };
                            if (cameraParams.SupportedPreviewSizes != null)
                            {
                                foreach (global::Android.Hardware.Camera.Size size in cameraParams.SupportedPreviewSizes)
                                {
                                    if (size != null)
                                    {
                                        var key = $"ps_w-{size.Width}_h-{size.Height}";
                                        if (!parameterInfo.ContainsKey(key))
                                        {
                                            parameterInfo.Add(key, key);
                                        }
                                    }
                                }
                            }
                            if (cameraParams.SupportedVideoSizes != null)
                            {
                                foreach (global::Android.Hardware.Camera.Size size in cameraParams.SupportedVideoSizes)
                                {
                                    if (size != null)
                                    {
                                        var key = $"vs_w-{size.Width}_h-{size.Height}";
                                        if (!parameterInfo.ContainsKey(key))
                                        {
                                            parameterInfo.Add(key, key);
                                        }
                                    }
                                }
                            }
                            TrackingHelper.TrackHandledException(new Exception("Panoramic camera parameters could not be set"), parameterInfo);
                            throw;
                        }

                        // The texture and display orientation are set before StartPreview; the
                        // orientation value is also saved for UpdateExif.
                        camera.SetPreviewTexture(previewView.SurfaceTexture);

                        cameraOrientationDegrees = GetCurrentDisplayOrientationDegrees();
                        camera.SetDisplayOrientation(cameraOrientationDegrees);
                        camera.StartPreview();
                        isPreviewRunning = true;
                    }
                }
            }
        }

        /// <summary>
        /// The flag is cleared even with no camera, so the next StartPreview will not be skipped.
        /// </summary>
        void StopPreview()
        {
            if (camera != null)
            {
                camera.StopPreview();
            }
            isPreviewRunning = false;
        }

        /// <summary>
        /// Converts the display rotation to degrees and returns the camera-compensated value from
        /// AdjustForCameraRotationDegrees, not the raw display rotation.
        /// </summary>
        int GetCurrentDisplayOrientationDegrees()
        {
            int degrees = 0;
            switch (WindowManager.DefaultDisplay.Rotation)
            {
                case global::Android.Views.SurfaceOrientation.Rotation0: break;
                case global::Android.Views.SurfaceOrientation.Rotation90: degrees = 90; break;
                case global::Android.Views.SurfaceOrientation.Rotation180: degrees = 180; break;
                case global::Android.Views.SurfaceOrientation.Rotation270: degrees = 270; break;
            }
            return AdjustForCameraRotationDegrees(degrees);
        }

        /// <summary>
        /// Combines the camera mount angle with the display rotation. Back camera at 90 with
        /// display 0 gives (90 - 0 + 360) % 360 = 90. Front camera at 270 gives 270, mirrored to
        /// (360 - 270) % 360 = 90.
        /// </summary>
        int AdjustForCameraRotationDegrees(int degrees)
        {
            int out_degrees = 0;
            global::Android.Hardware.Camera.CameraInfo cameraInfo = new global::Android.Hardware.Camera.CameraInfo();
            global::Android.Hardware.Camera.GetCameraInfo(cameraId, cameraInfo);
            // CAMERA_FACING_FRONT
            if (cameraInfo.Facing == global::Android.Hardware.CameraFacing.Front)
            {
                out_degrees = (cameraInfo.Orientation + degrees) % 360;
                out_degrees = (360 - out_degrees) % 360;  // compensate the mirror
            }
            else
            {  // back-facing
                out_degrees = (cameraInfo.Orientation - degrees + 360) % 360;
            }
            return out_degrees;
        }

        void SaveExif(string path, bool applyOrientation = false, bool isThumbnail = false)
        {
            try
            {
                // ResolveExif in the image helper supplies the EXIF object for the saved JPEG; the
                // orientation comes from the same camera-compensated angle used for the preview.
                ExifInterface exif = imageHelper.ResolveExif(path, true, true, isThumbnail);
                if (applyOrientation)
                {
                    string orientationString = ExifUtils.FromRotationDegrees(GetCurrentDisplayOrientationDegrees());
                    exif.SetAttribute("Orientation", orientationString);
                }
                if (exif != null)
                {
                    exif.SaveAttributes();
                }
            }
            catch (Exception e)
            {
                // EXIF failures are reported through the tracking helper and swallowed, so a
                // picture already on disk is kept in the result.
                this.Log($"SaveExif()-> Failed saving exif for pano {path}, Exception: {e.Message}");
                ImageHelperException exception = new ImageHelperException("Couldn't save exif attributes.");
                TrackingHelper.TrackHandledException(exception, new Dictionary<string, string>
                {
                    { "method", this.GetType().Name },
                    { "message", e.Message },
                    { "path", path }
                });
            }
        }

        protected void Log(string message)
        {
        }

        public void OnAccuracyChanged(global::Android.Hardware.Sensor sensor, SensorStatus accuracy)
        {
        }

        /// <summary>
        /// Stores the latest reading from either sensor, then re-runs the pose checks in order:
        /// pitch, then roll, then facing. Only the first check that fails writes a hint.
        /// </summary>
        public void OnSensorChanged(SensorEvent e)
        {
            if (e != null && e.Values.Count >= 3)
            {
                if (e.Sensor.Type == SensorType.RotationVector)
                {
                    // Five slots because rotation-vector events may carry more than three values,
                    // and CopyTo needs room for all of them.
                    lastMagnetometerVector = new float[5];
                    e.Values.CopyTo(lastMagnetometerVector, 0);
                }
                else
                {
                    lastAccelerometerVector = new float[3]; // Recycle accelerometer this sensors are on "interval"...
                    e.Values.CopyTo(lastAccelerometerVector, 0);
                }

                // Until the accelerometer has reported, a rotation-vector event only stores its
                // values.
                if (lastAccelerometerVector == null) return;
                float[] vector = new float[3];
                lastAccelerometerVector.CopyTo(vector, 0);
                double magnitude = Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
                vector[0] = (float)(vector[0] / magnitude);
                vector[1] = (float)(vector[1] / magnitude);
                vector[2] = (float)(vector[2] / magnitude);

                // Uses the same unit-vector maths as OnCapturePress and InsertLogEntry, so live
                // values compare directly with the captured reference.
                double pitchRadians = Math.Acos(vector[2]);
                double rollRadians = Math.Asin(vector[0]);

                // A negative delta means the phone now pitches more than at the last capture, and
                // the hint says Forward. Before the first capture the reference is the sentinel
                // and pitch is not checked.
                double pitchDeltaRadians = lastPitchRadians - pitchRadians;
                double rollDeltaRadians = TARGET_ROLL - rollRadians;
                if (lastPitchRadians != sInvalidRadians && Math.Abs(pitchDeltaRadians) > MARGIN_PITCH)
                {
                    var direction = pitchDeltaRadians < 0 ? "Forward" : "Backward";
                    tiltText.Text = $"Please straighten your phone.\n\nTilt {direction}";
                    if (isTiltInRange)
                    {
                        isTiltInRange = false;
                        OnTiltInRangeChanged();
                    }
                }
                else if (Math.Abs(rollDeltaRadians) > MARGIN_ROLL)
                {
                    // Roll is always compared with TARGET_ROLL (0), so an upright phone leaning
                    // more than 0.07 rad to either side gets a hint even before the first capture.
                    var direction = rollDeltaRadians < 0 ? "Clockwise" : "Counterclockwise";
                    tiltText.Text = $"Please straighten your phone.\n\nAdjust {direction}";
                    if (isTiltInRange)
                    {
                        isTiltInRange = false;
                        OnTiltInRangeChanged();
                    }
                }
                else if (lastMagnetometerVector != null
                         && lastRotationRadians != sInvalidRadians)
                {
                    // Both sensor arrays are known to be non-null here, so the returned vector is
                    // not null.
                    float[] orientationVector = GetDeviceOrientationVector();
                    float facingRotationDeltaRadians = orientationVector[2] - lastRotationRadians;
                    // Facing drift beyond 0.07 in the rotation-vector value gives a Left or Right
                    // hint depending on sign.
                    if (Math.Abs(facingRotationDeltaRadians) > MARGIN_FACING)
                    {
                        var direction = facingRotationDeltaRadians < 0 ? "Left" : "Right";
                        tiltText.Text = $"Please straighten your phone.\n\nRotate {direction}";
                        if (isTiltInRange)
                        {
                            isTiltInRange = false;
                            OnTiltInRangeChanged();
                        }
                    }
                    else if (!isTiltInRange)
                    {
                        isTiltInRange = true;
                        OnTiltInRangeChanged();
                    }
                }
                else if (!isTiltInRange)
                {
                    // Without a facing reference, passing the pitch and roll checks counts as in
                    // range.
                    isTiltInRange = true;
                    OnTiltInRangeChanged();
                }
            }
        }

        /// <summary>
        /// Returns the stored rotation-vector array itself, not a copy, or null until both sensors
        /// have reported.
        /// </summary>
        private float[] GetDeviceOrientationVector()
        {
            if (lastMagnetometerVector == null || lastAccelerometerVector == null)
                return null;

            return lastMagnetometerVector;
        }

        public void OnTiltInRangeChanged()
        {
            // The layout is hidden on every change, whichever way the flag flipped, so the hint
            // text is updated but not shown.
            tiltLayout.Visibility = ViewStates.Gone;
        }

        public void LogStatus(string status)
        {
        }

        private enum PanoramicState
        {
            CAPTURE,
            PREVIEW
        }

        /// <summary>
        /// Root object of sequence_info.json: the tolerance constants plus one entry per capture.
        /// </summary>
        private class PanoLog
        {
            public float target_overlap { get; set; } = TARGET_OVERLAP;
            public float target_roll { get; set; } = TARGET_ROLL;
            public float margin_pitch { get; set; } = MARGIN_PITCH;
            public float margin_roll { get; set; } = MARGIN_ROLL;
            public List<PanoImageEntry> images { get; set; }
        }

        /// <summary>
        /// One capture's pose as logged: raw sensor arrays plus the derived pitch, roll and facing
        /// in radians.
        /// </summary>
        private class PanoImageEntry
        {
            public string file_name { get; set; }
            public float[] accelerometer_vector { get; set; }
            public float[] magnetometer_vector { get; set; }
            public double pitch_radians { get; set; }
            public double roll_radians { get; set; }
            public float facing_radians { get; set; }
        }
    }
}
