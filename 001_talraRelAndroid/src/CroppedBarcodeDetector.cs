/*
 * Wraps a Google Play Services barcode detector so that each frame is scanned only inside a
 * centred band: a strip across the frame, or a column when the frame is rotated 90 or 270 degrees.
 * The band is scanScaledHeight-percent wide, cut out as JPEG and decoded into a new frame. When
 * the settings ask for an image or text capture and a barcode with a raw value is found, one
 * BarcodeTextWrapper per raw value is kept in a cache. That wrapper gets at most one saved
 * full-frame JPEG and one text recognition pass, and is then passed to recentDetectionCallback on
 * every hit. Each Detect call also raises UpdateNotice when the detector's operational state
 * flips.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.IO;
using Java.Util;
using System.Collections.Generic;
using Java.Lang;
using Android.Util;
using Java.Nio;
using System.Linq;
using Exception = Java.Lang.Exception;
using talraRel.Controls;
using Survey.Helper;

namespace talraRel.Android
{
    /// <summary>
    /// Result handed to the detection callback for one barcode raw value; the same instance is
    /// reused for later hits of that value until the cache is cleared.
    /// </summary>
    public class BarcodeTextWrapper

    {
        public string image_name;
        public Barcode barcode;
        public List<global::Android.Gms.Vision.Texts.TextBlock> texts;

        /// <summary>
        /// Computed on each read from the current text blocks; texts may still be null when no text
        /// was recognised, which AsNotNull is there to absorb.
        /// </summary>
        public int TotalTextValue
        {
            get { return SurveyTextRecognition.TotalTextValue(texts.AsNotNull().Select(x => x.Value)); }
        }     
    }


	/// <summary>
	/// Stands in for the inner barcodeDetector: IsOperational, SetFocus and Detect all forward to
	/// it, and with no inner detector they report false or an empty result.
	/// </summary>
	public class CroppedBarcodeDetector : Detector
	{
		static CroppedBarcodeDetector()
		{
		}

		public BarcodeDetector barcodeDetector;
		/// <summary>
		/// Fraction of the frame's height (or width when rotated 90/270) kept for scanning; 0.25 on
		/// a 480 px high frame keeps 120 px.
		/// </summary>
		public float scanHeightPercentage;
        public System.EventHandler<Bitmap> latestCaptureArea;
		public bool firstShot;
        public string lastPostfix;
        /// <summary>
        /// Volatile so each read sees the latest settings object assigned from another thread.
        /// </summary>
        public volatile BarcodeScanSettings scanSettings;
        public IOnRecentDetectionCallback recentDetectionCallback;
        public Activity activity;

        private global::Android.Gms.Vision.Texts.TextRecognizer textRecognizer;
        /// <summary>
        /// Keyed by barcode raw value and created lazily; it is emptied whenever
        /// scanSettings.OutputMediaPostfix differs from lastPostfix, so captures are reused only
        /// within one postfix.
        /// </summary>
        Dictionary<string, BarcodeTextWrapper> barcodeCache;
        private ImageHelper_Android imageHelper;
        public System.Action<bool> UpdateNotice;
        private bool noticeShowing;
        /// <summary>
        /// Static, so only the first cropping exception in the whole process is reported, across
        /// all detector instances.
        /// </summary>
        private static bool HasReportedException;

        public interface IOnRecentDetectionCallback
        {
            void OnRecentDetection(BarcodeTextWrapper recentDetection);
        }


		public override bool IsOperational
		{
			get
			{
				return barcodeDetector != null && barcodeDetector.IsOperational;
			}
		}

        /// <summary>
        /// Text capture needs an activity (to build the recognizer), settings with capture_text
        /// set, and a callback to receive the result.
        /// </summary>
        private bool IsCapturingText
        {
            get
            {
                return activity != null && scanSettings != null && scanSettings.capture_text == true && recentDetectionCallback != null;
            }
        }

        private int _frameWidth;
        public int FrameWidth
        {
            get { return _frameWidth; }
            set { _frameWidth = value; }
        }

        private int _frameHeight;
        public int FrameHeight
        {
            get { return _frameHeight; }
            set { _frameHeight = value; }
        }

        /// <summary>
        /// Top edge of the crop in upright frame coordinates: the y offset for unrotated frames,
        /// the x offset for rotated ones.
        /// </summary>
        private int _croppedY;
        public int CroppedY
        {
            get { return _croppedY; }
            set { _croppedY = value; }
        }

        private bool IsCapturingImage
        {
            get
            {
                return activity != null && scanSettings != null && scanSettings.capture_image == true && recentDetectionCallback != null;
            }
        }


        public override bool SetFocus(int id)
		{
			return barcodeDetector != null && barcodeDetector.SetFocus(id);
		}

		/// <summary>
		/// Returns whatever the inner detector finds in the cropped frame, or in the full frame
		/// when cropping failed; capture work only runs when the first result has a non-empty raw
		/// value.
		/// </summary>
		public override SparseArray Detect(Frame frame)
		{
			if (barcodeDetector == null || frame == null)
			{
				return new SparseArray();
			}

            // Runs before any early failure below, so the notice reflects the detector state on
            // every frame.
            CheckScannerStateAndUpdate();

			var localFrame = default(Frame);
			YuvImage yuv = null;
			Bitmap snapshot = null;
			var finalOri = FrameRotation.Rotation0;

			try
			{
				var metadata = frame.GetMetadata();
				var width = metadata.Width;
				var height = metadata.Height;
				finalOri = metadata.Rotation;

				var format = (ImageFormatType)metadata.Format;
				// Band centred on the frame: height 480 and percentage 0.25 give heightInPx 120,
				// halfZone 240, so rows 180 to 300 are kept over the full width.
				var heightInPx = (int)(height * this.scanHeightPercentage);

				var halfZone = height / 2;
				var y1 = halfZone - heightInPx / 2;
				var y2 = halfZone + heightInPx / 2;

				var x1 = 0;
				var x2 = width;

				// Rotated frames are cut into a vertical column instead: width 640 gives x1 240
				// and x2 400 over the full height, and FrameWidth/FrameHeight are swapped to
				// describe the upright image.
				if (finalOri == FrameRotation.Rotation90 || finalOri == FrameRotation.Rotation270)
				{
					heightInPx = (int)(width * scanHeightPercentage);
					var halfZone1 = width / 2;
					x1 = halfZone1 - heightInPx / 2;
					x2 = halfZone1 + heightInPx / 2;
					y1 = 0;
					y2 = height;
                    this.FrameWidth = height;
                    this.FrameHeight = width;
                    this.CroppedY = x1;
                }
                else
                {
                    this.FrameWidth = width;
                    this.FrameHeight = height;
                    this.CroppedY = y1;
                }
 
				using (var data = frame.GrayscaleImageData)
				using (var outp = new MemoryStream())
				{
					data.Position();
					data.Position(0); //return to beginning
					// Copies the whole grayscale buffer, which the YuvImage below reads as bytes
					// in the frame's own format.
					var dataArray = new byte[data.Remaining()];
					data.Get(dataArray, 0, dataArray.Length);

					data.Dispose();

					// yuv is kept after this block because the image capture step below compresses
					// the full, uncropped frame from it.
					yuv = new YuvImage(dataArray, format, width, height, null);
					yuv.CompressToJpeg(new Rect(x1, y1, x2, y2), 100, outp);

					var jpegBytes = outp.ToArray();
					snapshot = BitmapFactory.DecodeByteArray(jpegBytes, 0, jpegBytes.Length);


					// If decoding fails or anything above throws, localFrame stays null and
					// detection falls back to the original frame.
					if (snapshot != null)
					{

						 localFrame = new Frame.Builder()
							.SetBitmap(snapshot)
							.SetRotation(finalOri)
							.Build();							
					}



				}
			}
			catch (System.Exception ex)
			{
				// Cropping failures are swallowed so detection can still run on the uncropped
				// frame.
				if (!HasReportedException)
				{
					HasReportedException = true;
					TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Warning);
				}
			}

            /*  Returns outer results now, its just barcode results */
            var result = barcodeDetector.Detect(localFrame ?? frame);

            // Capture only proceeds for the first barcode in the result.
            if (IsCapturingText || IsCapturingImage)
            {
                if (result != null && result.Size() > 0)
                {
                    var resultBarcode = (Barcode)result.ValueAt(0);
                    if(!string.IsNullOrEmpty(resultBarcode?.RawValue))
                    {

                        BarcodeTextWrapper foundCache = null;
                    System.Exception ex = null;
                    string location = null;

                    try
                    {
                        barcodeCache = barcodeCache ?? new Dictionary<string, BarcodeTextWrapper>();
                        // A change of output postfix starts a fresh cache, so the same barcode
                        // gets a new image and text under the new postfix.
                        if (scanSettings != null && lastPostfix != scanSettings.OutputMediaPostfix)
                        {
                            barcodeCache.Clear();
                            lastPostfix = scanSettings.OutputMediaPostfix;
                        }
                        if (barcodeCache.ContainsKey(resultBarcode.RawValue))
                        {
                                foundCache = barcodeCache[resultBarcode.RawValue];
                        }
                    }
                    catch (System.Exception exx)
                    {
                        location = "pull";
                        ex = exx;
                    }

                    // A cache miss or a failed lookup both fall through to a new wrapper, which is
                    // then stored once under its raw value.
                    if (foundCache == null)
                    {
                            foundCache = new BarcodeTextWrapper() { barcode = resultBarcode, };
                    }


                        try
                        {
                            barcodeCache = barcodeCache ?? new Dictionary<string, BarcodeTextWrapper>();
                            if (!barcodeCache.ContainsKey(resultBarcode.RawValue))
                            {
                                barcodeCache[resultBarcode.RawValue] = foundCache;
                            }
                        }
                        catch (System.Exception exx)
                        {
                            location = "add";
                            ex = exx;
                        }

                        // Saves the full frame at most once per cached barcode: image_name is set
                        // only after a successful write, so a failed save is retried on the next
                        // hit.
                        if (IsCapturingImage && yuv != null && string.IsNullOrEmpty(foundCache.image_name))
                        {
                            var success = false;
                            Java.IO.File pictureFile = null;
                            try
                            {
                                pictureFile = GetOutputMediaFile(resultBarcode);

                                using (var outp = new MemoryStream())
                                using (var fos = new FileOutputStream(pictureFile))
                                {
                                    // jpeg_quality_android is a 0..1 fraction with 0 meaning
                                    // unset: 0 becomes 0.9, i.e. quality 90, and 0.75 becomes 75.
                                    var jpegQuality = scanSettings.jpeg_quality_android != 0f ? scanSettings.jpeg_quality_android : 0.9f;
                                    yuv.CompressToJpeg(new Rect(0, 0, yuv.Width, yuv.Height), (int)(jpegQuality * 100f), outp);

                                    var jpegBytes = outp.ToArray();


                                    //- Save data to file
                                    fos.Write(jpegBytes);
                                    fos.Flush();
                                }
                                pictureFile.Length();
                                success = true;
                            }
                            catch (System.Exception smallEx)
                            {
                                TrackingHelper.TrackHandledException(smallEx, TrackingHelper.ExceptionSeverity.Warning);
                            }
                            finally
                            {
                                // image_name is only recorded when the write succeeded, and the
                                // EXIF update is best effort: any failure there leaves the saved
                                // JPEG without the orientation tag.
                                if (pictureFile != null)
                                {
                                    if (success && !string.IsNullOrEmpty(pictureFile.Name))
                                    {
                                        foundCache.image_name = pictureFile.Name;

                                        try
                                        {
                                            imageHelper = imageHelper ?? new ImageHelper_Android();
                                            var exif = imageHelper.ResolveExif (pictureFile.AbsolutePath, true, false, false, true);
                                            // Stores the frame's rotation as the EXIF orientation
                                            // tag, because the saved JPEG is the unrotated sensor
                                            // image.
                                            var fr = ExifUtils.FromFrameRotation(finalOri);

                                            exif.SetAttribute(global::Android.Media.ExifInterface.TagOrientation, fr);
                                            exif.SaveAttributes();
                                        }
                                        catch (System.Exception)
                                        {
                                        }

                                    }
                                    pictureFile.Dispose();
                                }
                            }

                        }

                        // Text recognition runs on the original full frame, not the cropped one,
                        // and only while the wrapper has no text blocks yet.
                        if (IsCapturingText && !foundCache.texts.HasItems())
                        {

                            // The recognizer is rebuilt when its Java peer handle is zero as well
                            // as when it was never created.
                            if (textRecognizer == null || textRecognizer.Handle == IntPtr.Zero)
                            {
                                textRecognizer = new global::Android.Gms.Vision.Texts.TextRecognizer.Builder(activity).Build();
                            }
                            var readings = textRecognizer.Detect(frame);

                            if (readings != null && readings.Size() > 0)
                            {
                                var newTextList = new List<global::Android.Gms.Vision.Texts.TextBlock>();
                                for (int i = 0; i < readings.Size(); i++)
                                {
                                    newTextList.Add((global::Android.Gms.Vision.Texts.TextBlock)readings.ValueAt(i));
                                }

                                foundCache.texts = newTextList;
                            }
                        }

                        // The callback fires on every detection of the barcode, with cached image
                        // name and texts when present.
                        recentDetectionCallback?.OnRecentDetection(foundCache);

                        // Cache errors are reported after the callback so they never block
                        // delivery; if both steps failed, only the later "add" error is sent.
                        if (ex != null)
                        {
                            TrackingHelper.TrackHandledException(ex, new Dictionary<string, string>() { { "location", location }, { "barcode", resultBarcode?.RawValue } }, TrackingHelper.ExceptionSeverity.Warning);
                        }                        
                    }
                }

            }
            // Both native images are freed on every path, after capture has finished with yuv.
            if (yuv != null)
                yuv.Dispose();
            if (snapshot != null)
            {
                snapshot.Recycle();
                snapshot.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Raises UpdateNotice only on a change: true when the detector stops being operational,
        /// false when it recovers, and noticeShowing prevents repeats on each frame.
        /// </summary>
        void CheckScannerStateAndUpdate()
        {
            if (this.IsOperational)
            {
                if (noticeShowing == true)
                {
                    UpdateNotice?.Invoke(false);
                    noticeShowing = false;
                }
            }
            else
            {
                if (noticeShowing == false)
                {
                    UpdateNotice?.Invoke(true);
                    noticeShowing = true;
                }
            }
        }


        /// <summary>
        /// Returns null when there is no activity, no settings or no raw value; otherwise the file
        /// path comes from scanSettings.GetOutputMediaPath under the app's private files directory.
        /// </summary>
        protected Java.IO.File GetOutputMediaFile(Barcode barcode)
        {
            if (activity == null || scanSettings == null || string.IsNullOrEmpty(barcode?.RawValue))
            {
                return null;
            }

            return new Java.IO.File(activity.FilesDir, scanSettings.GetOutputMediaPath(barcode.RawValue));
        }

    }

}
