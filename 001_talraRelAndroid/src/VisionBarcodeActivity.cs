/*
 * Hosts a portrait test screen for the camera barcode scanner. OnCreate builds a
 * VisionBarcodeWrapper singleton, registers the activity as its scan callback and adds the
 * wrapper's picker view to the layout, disabling the toggle button until camera permission is
 * granted. The button starts or stops scanning through the wrapper, and each scan result comes
 * back through OnBarcodeScan and is shown as text. VisionBarcodeWrapper creates its
 * VisionBarcodePicker lazily on first access to View or PrepareBarcodePicker, and it forwards the
 * callback, settings and start and stop calls to that picker.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Gms.Vision;
using Android.Media;
using Android.Graphics;
using Newtonsoft.Json.Linq;
using Com.DeskClock;
using System.Collections.Concurrent;
using Toasts.Forms.Plugin.Droid;
using Survey.Helper;
using talraRel.Controls;

namespace talraRel.Android
{
	[Activity(Label = "Vision Barcode Test", Icon = "@drawable/Icon", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.LayoutDirection
	, Name = "com.survey.android.VisionBarcodeActivity")]
	public class VisionBarcodeTestActivity : Activity, IBarcodeScanCallback
	{
        Button button;
        TextView textView;
        LinearLayout container;
        ImageView areaView;
        bool capturingText;

        protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.vision_barcode);
			container = (LinearLayout)FindViewById(Resource.Id.container);
			button = (Button)FindViewById(Resource.Id.button);
            var button2 = (Button)FindViewById(Resource.Id.button_2);
            textView = (TextView)FindViewById(Resource.Id.local_result_text);
            areaView = (ImageView)FindViewById(Resource.Id.area);
            button.Text = "Start Scanner";
            button.Click += (sender, e) => {
                ToggleScanner();
            };

            // The callback is set before View is read, but the setter also forwards to an existing
            // picker, so either order reaches it.
            VisionBarcodeWrapper.Singleton = new VisionBarcodeWrapper(this);
            VisionBarcodeWrapper.Singleton.scanCallback = this;

            container.AddView(VisionBarcodeWrapper.Singleton.View);
            capturingText = true;

            // Request code 0 ties this request to the check in OnRequestPermissionsResult.
            if (!PermissionUtils.HasCameraPermission(this))
            {
				button.Enabled = false;
				RequestPermissions(new[] { global::Android.Manifest.Permission.Camera }, 
                    0);
            }
		}

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == 0)
            {
                // Looks up the camera's own slot instead of assuming index 0; an empty or
                // cancelled result leaves the button disabled.
                int permissionIndex = permissions == null ? -1 : Array.IndexOf(permissions, global::Android.Manifest.Permission.Camera);
                if (permissionIndex >= 0 && grantResults != null && grantResults.Length > permissionIndex)
                {
                    Permission permissionResult = grantResults[permissionIndex];
                    button.Enabled = (permissionResult == Permission.Granted);
                }
            }
        }

        protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}
        
        void ToggleScanner()
        {
            // A zero Handle means the wrapper's Java peer is gone, so there is nothing to drive.
            if (VisionBarcodeWrapper.Singleton == null || VisionBarcodeWrapper.Singleton.Handle == IntPtr.Zero)
                return;

            if (VisionBarcodeWrapper.Singleton.isScanning)
                VisionBarcodeWrapper.Singleton.StopScan();
            else
                VisionBarcodeWrapper.Singleton.StartScan(new BarcodeScanSettings()
                {
                    capture_image = true,
                    capture_text = true,
                });

            // The label follows the real state, so a start that could not run yet (no surface or
            // permission) keeps "Start Scanner".
            if (button != null)
                button.Text = (VisionBarcodeWrapper.Singleton.isScanning ? "Stop Scanner" : "Start Scanner");
        }

        /// <summary>
        /// When the first code carries recognized text, the text from all codes is joined one per
        /// line, with codes lacking text adding nothing; otherwise only the first code's data is
        /// shown.
        /// </summary>
        public void OnBarcodeScan(SurveyScanSession scan)
        {
            if (scan.NewlyRecognizedCodes?.FirstOrDefault() != null)
            {
                if (scan.NewlyRecognizedCodes.FirstOrDefault()?.RecognizedText?.HasItems() == true)
                    textView.Text = string.Join("\n", scan.NewlyRecognizedCodes.SelectMany(x => x?.RecognizedText?.Select(y => y.ToString()) ?? Enumerable.Empty<string>()));
                else
                    textView.Text = $"Scanned {scan.NewlyRecognizedCodes.FirstOrDefault()?.Data}";
            }
        }
        
        public void OnBarcodePhoto(string file_name, string barcode)
        {
        }
    }

    /// <summary>
    /// Holds one lazily built VisionBarcodePicker and keeps the callback and scan settings so they
    /// can be applied when the picker is created or recreated.
    /// </summary>
    public class VisionBarcodeWrapper : Java.Lang.Object, global::Android.Content.IDialogInterfaceOnCancelListener
    {
        public Action Close;
        public IBarcodeScanCallback _scanCallback;
        private BarcodeScanSettings _scanSettings;
        public BarcodeScanType scanType;
        private VisionBarcodePicker barcodePicker;
        private Activity activity;

        public static VisionBarcodeWrapper Singleton { get; set; }
        /// <summary>
        /// Reading View creates the picker if needed, so it must come before setters that
        /// dereference barcodePicker directly, such as LatestCaptureArea.
        /// </summary>
        public global::Android.Widget.RelativeLayout View 
        { 
            get 
            {
                PrepareBarcodePicker();
                return barcodePicker;
            } 
        }
        public bool isScanning { get { return barcodePicker != null && barcodePicker.isScanning; } }

        public IBarcodeScanCallback scanCallback
        {
            get
            {
                return _scanCallback;
            }
            set
            {
                _scanCallback = value;

                if (barcodePicker != null)
                    barcodePicker.scanCallback = value;
            }
        }
        /// <summary>
        /// Throws when no picker exists yet; read View or call PrepareBarcodePicker first.
        /// </summary>
        public EventHandler<Bitmap> LatestCaptureArea
        {
            set { barcodePicker.LatestCaptureArea = value; }
        }
        public BarcodeScanSettings ScanSettings
        {
            get
            {
                return _scanSettings;
            }
            set
            {
                _scanSettings = value;
                // Settings are always stored here, so a picker built later still reads them
                // through StartScan.
                if (barcodePicker != null && barcodePicker.Handle != IntPtr.Zero)
                {
                    barcodePicker.ScanSettings = value;
                }
            }
        }
        public VisionBarcodeWrapper (Activity activity)
        {
            this.activity = activity;
        }

        public void StartScan(BarcodeScanSettings scanSettings)
        {
            ScanSettings = scanSettings;

            if (barcodePicker != null && barcodePicker.Handle != IntPtr.Zero)
                barcodePicker.StartScanning(ScanSettings);
        }

        public void StopScan()
        {
            if (barcodePicker != null && barcodePicker.Handle != IntPtr.Zero)
                barcodePicker.StopScanning();
        }

        /// <summary>
        /// Resumes scanning with the last stored settings when a dialog is cancelled.
        /// </summary>
        public void OnCancel(global::Android.Content.IDialogInterface dialog)
        {
            StartScan(ScanSettings);
        }

        public void PrepareBarcodePicker()
        {
            // Recreates the picker when it was never built or its Java peer was released. Close is
            // copied only here, so assigning it after creation does not reach the current picker.
            if (barcodePicker == null || barcodePicker.Handle == IntPtr.Zero)
            {
                barcodePicker = new VisionBarcodePicker(activity);
                barcodePicker.scanCallback = _scanCallback;
                barcodePicker.Close = Close;
            }
        }
    }
}
