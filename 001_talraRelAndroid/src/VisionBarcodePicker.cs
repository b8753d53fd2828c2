/*
 * Implements a camera barcode scanner view with Google Mobile Vision. The constructor inflates the
 * layout and wires a CameraSource to a CroppedBarcodeDetector wrapping a BarcodeDetector, with
 * this view as both processor and recent-detection callback. Surface callbacks track the current
 * holder and a wasScanning flag: a scan requested before a surface exists, or stopped by a surface
 * change or destruction, stays pending and is restarted by SetHolder once a surface arrives.
 * ReceiveDetections turns each frame's barcodes, plus the text gathered by OnRecentDetection, into
 * a SurveyScanSession and delivers it to scanCallback on the UI thread. While scanning, the screen
 * is kept on.
 */
using System;
using System.Collections.Generic;
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.Media;
using Android.Graphics;
using Newtonsoft.Json.Linq;
using Android.Runtime;
using Android.Widget;
using Android.Views;
using Android.Content;
using Android.Content.PM;
using System.Linq;
using Survey.Helper;
using Android.Gms.Vision.Texts;
using Android.Net;
using Toasts.Forms.Plugin.Droid;
using Java.IO;
using Java.Nio;
using Android.Util;
using Android.Opengl;
using talraRel.Controls;
using static Android.Gms.Vision.MultiProcessor;

namespace talraRel.Android
{
	public class VisionBarcodePicker : RelativeLayout, ISurfaceHolderCallback, Detector.IProcessor, CroppedBarcodeDetector.IOnRecentDetectionCallback
    {
		public Action Close;
		public IBarcodeScanCallback scanCallback;
        private BarcodeScanSettings _scanSettings;
        public bool isScanning { get; private set; }

        /// <summary>
        /// Starting the camera requires camera permission and a stored surface holder.
        /// </summary>
        bool HasPermission => activity != null && PermissionUtils.HasPermissionAll(activity, global::Android.Manifest.Permission.Camera);
        bool IsAvailable => surfaceHolder != null;
        bool IsFlashAvailable => activity?.PackageManager.HasSystemFeature(PackageManager.FeatureCameraFlash) == true;
        bool IsAutoFocusAvailable => activity?.PackageManager.HasSystemFeature(PackageManager.FeatureCameraAutofocus) == true;

        ISurfaceHolder surfaceHolder;
        CameraSource cameraSource;
        BarcodeDetector barcodeDetector;
        CroppedBarcodeDetector croppedBarcodeDetector;
        SurfaceView surface;
        List<Barcode> recentBarcodes;
        List<BarcodeTextWrapper> recentDetections;
        /// <summary>
        /// Only forwards to the cropped detector, which the constructor always creates.
        /// </summary>
        public System.EventHandler<Bitmap> LatestCaptureArea { set { croppedBarcodeDetector.latestCaptureArea = value; } }

        bool wasScanning;
        bool flashOn;

        ImageView flashToggle;
        LinearLayout availabilityNotice;

        public BarcodeScanSettings ScanSettings
        {
            get
            {
                return _scanSettings;
            }
            set
            {
                _scanSettings = value;
                if (croppedBarcodeDetector != null && croppedBarcodeDetector.Handle != IntPtr.Zero)
                {
                    croppedBarcodeDetector.scanSettings = value;
                }
            }
        }

        private global::Android.App.Activity _activity;
        /// <summary>
        /// Falls back to MainActivity.CONTEXT when no activity was given.
        /// </summary>
        private global::Android.App.Activity activity
        {
            get
            {
                return _activity ?? MainActivity.CONTEXT;
            }
        }

        public VisionBarcodePicker(global::Android.App.Activity activity) : base(activity)
        {
            LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            _activity = activity;

			var inflating = activity.LayoutInflater.Inflate(Resource.Layout.scanner_layout, this);

            surface = inflating.FindViewById<SurfaceView>(Resource.Id.surfaceView);
			availabilityNotice = inflating.FindViewById<LinearLayout>(Resource.Id.scanner_availability_notice);
			availabilityNotice.SetOnClickListener(new ScannerNoticeListener((v) => ShowUnavailabilityAlert()));

			barcodeDetector = 
                new BarcodeDetector.Builder(activity)
                .SetBarcodeFormats(0) //all
                .Build();

            // The detector examines a band 0.15 of the frame height and reports detections back
            // here through recentDetectionCallback.
            croppedBarcodeDetector = new CroppedBarcodeDetector()
            {
                barcodeDetector = this.barcodeDetector,
                scanHeightPercentage = 0.15f,
                scanSettings = ScanSettings,
                activity = activity,
                recentDetectionCallback = this
            };

            // True shows the notice when the API reports a connection, or the unavailability alert
            // when it does not; false hides the notice. Both run on the UI thread because views
            // are changed.
            croppedBarcodeDetector.UpdateNotice += (obj) => {
                activity.RunOnUiThread(async () => {
                    if (obj)
                    {
						if(await App.Api.IsConnected())
						availabilityNotice.Visibility = ViewStates.Visible;
                        else
							ShowUnavailabilityAlert();
					}
                    else
                        availabilityNotice.Visibility = ViewStates.Invisible;
                });
            };

            // Autofocus is turned on only when the device reports the feature.
            cameraSource = 
                new CameraSource.Builder(activity, croppedBarcodeDetector)
                .SetAutoFocusEnabled(IsAutoFocusAvailable)
                .Build();

            surface.Holder.AddCallback(this);
            // Makes ReceiveDetections the consumer of the cropped detector's results.
            croppedBarcodeDetector.SetProcessor(this);
        }

        /// <summary>
        /// Cancel calls Close if set; Support opens a new chat on the messages page. Every showing
        /// is recorded as a tracking event.
        /// </summary>
        private void ShowUnavailabilityAlert()
        {
            new global::Android.App.AlertDialog.Builder(activity)
            .SetTitle("Scanner Unavailable")
            .SetMessage("This feature requires a download the first time it’s ran. Please make sure you have internet connectivity.\n\nIt may require a force - restart of the app.If you continue to experience issues, please contact support.")
            .SetPositiveButton("Cancel", (alertView, s) =>
            {
                if (Close != null)
                    Close();
            })
            .SetCancelable(true)
            .SetNegativeButton("Support", (object alertView, global::Android.Content.DialogClickEventArgs s) =>
            {
                App.RootPage?.Detail?.Navigation?.PushAsync(new MessagesPage { OpenNewChatViewOnStart = true });
            })
            .Show();
                        
            TrackingHelper.TrackEvent("Barcode", "UsingScanner", "UnavailabilityAlertShown");
        }

        /// <summary>
        /// Settings are stored before the early return so a pending restart from SetHolder uses the
        /// latest ones.
        /// </summary>
        public void StartScanning(BarcodeScanSettings scanSettings)
        {
            ScanSettings = scanSettings;

            if (isScanning)
                return;

            if (IsAvailable && HasPermission)
            {
                Log("Starting camera");

                scanCount = 0;
                // The camera draws to the view's own surface holder; the stored holder only
                // decides availability.
                cameraSource.Start(surface.Holder);
                ToggleWake(true);
                isScanning = true;
                // Cleared here and left clear below; only an intended scan that could not
                // start yet stays pending until SetHolder retries it.
                wasScanning = false;
            }
            else
            {
                Log("Start requested but not yet available - has permission: " + HasPermission);

                //Prompt to open settings and grant camera access
                if (!HasPermission && activity != null)
                {
                    new global::Android.App.AlertDialog.Builder(activity)
                    .SetTitle("Permissions Required")
                    .SetMessage("This camera requires all permissions. \n\nPlease choose \"Manage Permissions\", then select \"Permissions\", and then enable all permissions.")
                    .SetPositiveButton("Manage Permissions", (view, s) =>
                    {
                        Intent intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings);
                        var uri = global::Android.Net.Uri.FromParts("package", activity.PackageName, null);
                        intent.SetData(uri);
                        activity.StartActivity(intent);
                    })
                    .SetCancelable(true)
                    .Show();
                }
            }

            // Marks the scan pending when it did not start; for example, with no surface yet
            // isScanning stays false, wasScanning becomes true, and SurfaceCreated later starts
            // it.
            this.wasScanning = !isScanning;
        }

        /// <summary>
        /// Errors from stopping the camera are ignored so the flag and the keep-screen-on flag are
        /// always cleared; wasScanning is left as it is.
        /// </summary>
        public void StopScanning()
        {
            try
            {
                cameraSource?.Stop();
            }
            catch
            {
            }
            isScanning = false;
            ToggleWake(false);
        }

        public void SurfaceChanged(ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
        {
            Log($"Surface changed - {width}x{height}");

            // A running scan is stopped and marked pending, so SetHolder restarts it on the
            // changed surface, such as after a resize to 1080x1920.
            if (isScanning)
            {
                StopScanning();
                wasScanning = true;
            }

            SetHolder(holder);
        }

        public void SurfaceCreated(ISurfaceHolder holder)
        {
            Log("Surface prepared - was scanning: " + this.wasScanning);
            SetHolder(holder);
        }

        /// <summary>
        /// Stores the holder and retries any pending scan with the stored settings.
        /// </summary>
        public void SetHolder(ISurfaceHolder holder)
        {
            surfaceHolder = holder;
            if (this.wasScanning)
            {
                this.StartScanning(this.ScanSettings);
            }
        }

        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            // Ignores destruction of a surface other than the stored one.
            if (surfaceHolder != null && holder != surfaceHolder)
                return;

            surfaceHolder = null;

            if (isScanning)
            {
                // Remembered so the next SurfaceCreated resumes scanning.
                wasScanning = true;
            }

            StopScanning();
            Log($"Surface destroyed - was scanning: {wasScanning}, scan count: {scanCount}");
        }

        /// <summary>
        /// Counts delivered scan sessions; reset at each camera start and logged when the surface
        /// is destroyed.
        /// </summary>
        int scanCount = 0;

        /// <summary>
        /// Called by the detector for each processed frame. Empty frames return early, leaving the
        /// previous barcode list intact.
        /// </summary>
        public void ReceiveDetections(Detector.Detections detections)
        {
            var barcodes = detections?.DetectedItems;
            if (barcodes == null || barcodes.Size() == 0)
            {
                return;
            }

            // The list is reused and cleared each frame, so only barcodes from the latest frame
            // remain.
            recentBarcodes = recentBarcodes ?? new List<Barcode>();
            recentBarcodes.Clear();

            for (var i = 0; i < barcodes.Size(); i++)
            {
                var barcode = barcodes.ValueAt(i) as Barcode;
                if (barcode != null)
                {
                    recentBarcodes.Add(barcode);
                }
            }

            if (recentBarcodes.Count > 0 && scanCallback != null)
            {
                // Select below is deferred and runs later on the UI thread, so both lists are
                // copied now; the next frame clearing recentBarcodes cannot change this session.
                List<Barcode> recentBarcodesCopy = recentBarcodes.ToList();
                List<BarcodeTextWrapper> recognizedTexts = recentDetections.AsNotNull().ToList();

                scanCount++;

                // Each enumeration of NewlyRecognizedCodes runs AsUnifiedBarcode again, mapping
                // positions with the detector's frame size and crop offset.
                SurveyScanSession scanSession = new SurveyScanSession()
                {
                    NewlyRecognizedCodes = recentBarcodesCopy.Select((x) => BarcodeHelper.AsUnifiedBarcode(x, croppedBarcodeDetector.FrameWidth, croppedBarcodeDetector.FrameHeight, croppedBarcodeDetector.CroppedY, recognizedTexts))
                };

				// The callback is run on the UI thread so receivers can update views.
				activity.RunOnUiThread(() =>
				{
                    if (scanSession != null && scanCallback != null)
                        scanCallback.OnBarcodeScan(scanSession);
				});
            }
        }

        /// <summary>
        /// Keeps the screen on while scanning; failures are reported rather than thrown.
        /// </summary>
        void ToggleWake(bool enabled)
        {
            try
            {
                if (activity?.Window != null)
                {
                    if (enabled)
                        activity.Window.AddFlags(global::Android.Views.WindowManagerFlags.KeepScreenOn);
                    else
                        activity.Window.ClearFlags(global::Android.Views.WindowManagerFlags.KeepScreenOn);
                }
            }
            catch (Exception ex)
            {
                TrackingHelper.TrackHandledException(ex);
            }
        }

        /// <summary>
        /// Logging errors are swallowed so they never break scanning.
        /// </summary>
        void Log(string message)
        {
            try
            {
                talraRel.Log.DebugWrite($"BarcodePicker()-> {message}");
            }
            catch (Exception)
            {
            }
        }

        #region Cropped Barcode Detector Callbacks

        /// <summary>
        /// Keeps one entry per barcode raw value; a later detection with the same raw value is
        /// dropped and the first is kept. Entries feed the recognized text of later scan sessions.
        /// </summary>
        public void OnRecentDetection(BarcodeTextWrapper recentDetection)
        {
            if (recentDetection?.barcode == null)
                return;

            recentDetections = recentDetections ?? new List<BarcodeTextWrapper>();

            BarcodeTextWrapper duplicateDetection = recentDetections.FirstOrDefault(x => x.barcode.RawValue == recentDetection.barcode.RawValue);
            if (duplicateDetection == null)
            {
                recentDetections.Add(recentDetection);
            }
        }

        #endregion

        public void Release()
        {
        }

        #region Other controls functionality

        /// <summary>
        /// Adapts a .NET delegate to Android's click listener interface; a null action makes clicks
        /// do nothing.
        /// </summary>
        public class ScannerNoticeListener : Java.Lang.Object, global::Android.Views.View.IOnClickListener
        {
            Action<View> onClickAction;
            public ScannerNoticeListener(Action<View> onClickAction)
            {
                this.onClickAction = onClickAction;
            }

            public void OnClick(View v)
            {
                if (onClickAction != null)
                    onClickAction(v);
            }
        }

        #endregion
    }
}
