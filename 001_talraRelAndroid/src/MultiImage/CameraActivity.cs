/*
 * Abstract base for a multi-image capture activity. It keeps the captured photo list, handles
 * runtime permissions, saves and restores state through bundles, names output files and returns
 * the chosen paths and recognized texts as an activity result. Subclasses supply preview and
 * sizing through the abstract methods and learn through OnPermissionsGranted when permissions are
 * granted after a request or recheck. OnFinishPress returns an Ok result built by UpdateResult.
 * OnCancelPress and OnError finish with Canceled, and OnError can also ask the caller to fall back
 * to the single-image camera.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Guid = System.Guid;
using Math = System.Math;
using Newtonsoft.Json;
using Android.Content.PM;
using Environment = Android.OS.Environment;
using Uri = Android.Net.Uri;
using talraRel.Controls;
using System.Collections.Generic;
using Survey.Helper;

namespace talraRel.Android.MultiImage
{
    [Activity(Label = "CameraActivity")]
    public abstract class CameraActivity : Activity
    {
        /// <summary>
        /// These bundle and intent keys are shared by OnSetData, OnSaveInstanceState, UpdateResult
        /// and OnError, and the caller must read results with the same keys.
        /// </summary>
        public static string DATA_IMAGE_FILES = "dataImageFiles";
        public static string DATA_UNSELECTED_IMAGE_FILES = "dataImageUnselectedFiles";
        public static string DATA_THUMBNAIL_FILES = "dataThumbnailFiles";
        public static string DATA_IMAGE_QUALITY = "dataImageQuality";
        public static string DATA_IMAGE_SCALE = "dataImageScale";
        public static string DATA_DEFER_OLD_CAMERA = "dataDeferToOldCamera";
        public static string DATA_RECOGNIZED_TEXTS = "dataRecognizedTexts";
        public static string DATA_INCLUDE_TEXT_RECOGNITION = "dataIncludeTextRecognition";
        protected string questionId;
        protected string placeId;
        /// <summary>
        /// OnSetData replaces a zero or negative scale with 1.
        /// </summary>
        protected float scale = 1f;
        protected int cameraOrientationDegrees;
        protected int supportedTargetWidth;
        protected int supportedTargetHeight;
        protected int targetPictureWidth;
        protected int targetPictureHeight;
        protected ImageHelper_Android imageHelper;
        protected bool isSurfaceAvailable;
        protected bool isPermissionsGranted;
        protected bool includeTextRecognition;

        /// <summary>
        /// These permissions are requested together with request code 83, and a single denial fails
        /// the whole set.
        /// </summary>
        public static string[] REQUIRED_PERMISSIONS = new string[] { global::Android.Manifest.Permission.Camera, global::Android.Manifest.Permission.WriteExternalStorage, global::Android.Manifest.Permission.ReadExternalStorage};

        /// <summary>
        /// This is set once the prompt has been shown, so a later OnStart rechecks the permissions
        /// instead of prompting again.
        /// </summary>
        private bool permissionsRequested;        
        private string currentKey;
        private DateTime currentKeyStartTime;
        /// <summary>
        /// creationTime, guid and sequenceCounter together make each output file name distinct; see
        /// GetOutputMediaPath.
        /// </summary>
        private DateTime creationTime = DateTime.UtcNow;
        private string guid = Guid.NewGuid().ToString();
        private int sequenceCounter = 1;
        protected List<CaptureResult> captureResults = new List<CaptureResult>();
        protected List<SurveyTextRecognition> recognized_texts = new List<SurveyTextRecognition>();
		
        protected const float sPreviewQuality = 0.3f;

        protected bool HasImages => captureResults.HasItems ();
		public int SelectedCount => captureResults.HasItems () ? captureResults.Count (x => x.selected) : 0;
        public List<CaptureResult> SelectedImages => captureResults.AsNotNull().Where (x => x != null && x.selected).ToList ();
		public List<CaptureResult> UnselectedImages => captureResults.AsNotNull().Where (x => x != null && !x.selected).ToList ();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The title bar is removed before any content is set, because Android rejects window
            // feature requests after that.
            RequestWindowFeature(WindowFeatures.NoTitle);
            base.OnCreate(savedInstanceState);

            // Saved state takes precedence over the launching intent, so captures made before the
            // activity was recreated are kept.
            if (savedInstanceState != null)
            {
                OnSetData(savedInstanceState);
            }
            else if (Intent != null)
            {
                OnSetData(Intent.Extras);
            }

            imageHelper = new ImageHelper_Android ();

            // OnStart uses this result to decide whether a permission request is needed.
            isPermissionsGranted = PermissionUtils.HasPermissionAll (this, REQUIRED_PERMISSIONS);
        }

        public override void OnRequestPermissionsResult (int requestCode, string[] permissions, Permission[] grantResults)
		{
			base.OnRequestPermissionsResult (requestCode, permissions, grantResults);

			// 83 matches the request code used in OnStart.
			if (requestCode == 83)
			{
				List<string> failedPermissions = new List<string> ();

				if (permissions.HasItems()) {
					// grantResults is read at the same index as permissions.
					for (int i = 0; i < permissions.Length; i++) {
						if (grantResults [i] == Permission.Denied) {
							failedPermissions.Add (permissions [i]);
						}
					}
				}

				if (failedPermissions.Count > 0)
				{
					var message = "This camera requires all permissions. \n\n" +
						"Please choose \"Manage Permissions\", then select \"Permissions\", and then enable all permissions.";

					// The user must choose: open this app's settings page, or close the camera
					// with a Canceled result.
					new AlertDialog.Builder (this)
						.SetTitle ("Permissions Required")
						.SetMessage (message)
						.SetPositiveButton ("Manage Permissions", (view, s) =>
						{
							var intent = new Intent ("android.settings.APPLICATION_DETAILS_SETTINGS");
							Uri uri = Uri.FromParts ("package", PackageName, null);
							intent.SetData (uri);

							StartActivity (intent);
						})
						.SetNegativeButton ("Close Camera", (view, s) =>
						{
							SetResult (Result.Canceled);
							Finish ();
						})
						.SetCancelable (false)
						.Show ();
				}
				else
				{
                    isPermissionsGranted = true;
                    OnPermissionsGranted();
				}
			}
		}

        protected override void OnStart()
        {
            base.OnStart();

			// On the first start without permissions the user is prompted once. On later starts,
			// for example after returning from the settings page, permissions are checked again,
			// and then either the camera starts or OnError offers the fallback.
			if (!isPermissionsGranted) {
				if (!permissionsRequested) {
					permissionsRequested = true;
					RequestPermissions (REQUIRED_PERMISSIONS, 83);
				} else {
					isPermissionsGranted = PermissionUtils.HasPermissionAll (this, REQUIRED_PERMISSIONS);

					if (isPermissionsGranted) {
						OnPermissionsGranted ();
					} else {
                        OnError ( new System.InvalidOperationException("Camera permission not granted"));
					}
				}
			}

        }
        public void OnCancelPress(object sender, System.EventArgs e)
        {
            // Presses are ignored once the activity is already closing.
            if (IsFinishing) {
                return;
            }

            //Check if photos have been taken but not yet added to the parent activity.
            if (SelectedImages.HasItems ()) {
                // Selected captures would be discarded, so the user must confirm. Nevermind leaves
                // the activity open.
                new AlertDialog.Builder(this)
                    .SetTitle("Close Photo Capture?")
                    .SetMessage(System.String.Format("The current {0} image(s) will be discarded.", SelectedImages.Count))
                    .SetPositiveButton("Close", (view, s) =>
                    {
                        SetResult (Result.Canceled);
						StopPreview();
                        Finish();
                    })
                    .SetNegativeButton("Nevermind", (view, s) =>
                    {
                        return;
                    })
                    .SetCancelable(true)
                    .Show();
            } else {
                SetResult(Result.Canceled);
				StopPreview();
            Finish();
            }

        }

        public void OnFinishPress(object sender, System.EventArgs e)
        {
            if (IsFinishing)
            {
                return;
            }
            
            // The result is set before Finish so that the caller receives the selected paths.
            UpdateResult();
            StopPreview();
            Finish();
        }

        protected abstract void StartPreview(bool updateCamera = true);
        protected abstract void StopPreview();
        
		protected abstract void SetSupportedSize();
        protected abstract void OnPermissionsGranted();

        /// <summary>
        /// Reads the ids, the scale and the text-recognition flag, then rebuilds captureResults
        /// from the selected and unselected path arrays. Example: selected [a.jpg] and unselected
        /// [b.jpg] give two entries, a.jpg selected and b.jpg not.
        /// </summary>
        protected virtual void OnSetData(Bundle bundle)
        {
            if (bundle == null)
            {
                return;
            }

            questionId = bundle.GetString("dataQuestionId");
            placeId = bundle.GetString("dataPlaceId");
            scale = bundle.GetFloat(DATA_IMAGE_SCALE, 1f);
            includeTextRecognition = bundle.GetBoolean(DATA_INCLUDE_TEXT_RECOGNITION, false);
            
            if (scale <= 0)
            {
                scale = 1f;
            }

            //Used when state has been restored
            string[] capturedFiles = bundle.GetStringArray(DATA_IMAGE_FILES);
			string[] capturedUnselectedFiles = bundle.GetStringArray (DATA_UNSELECTED_IMAGE_FILES);
            string[] thumbnailFiles = bundle.GetStringArray(DATA_THUMBNAIL_FILES);

            if (capturedFiles != null) {
				captureResults = captureResults ?? new List<CaptureResult>();

				foreach (string fileName in capturedFiles.Concat (capturedUnselectedFiles)) {
					// A thumbnail path is kept only if the saved thumbnail list holds the name
					// GetThumbnailPath derives, for example min-a.jpg for a.jpg.
					var hasThumbnail = thumbnailFiles != null && thumbnailFiles.Contains (GetThumbnailPath (fileName));
					captureResults.Add (new CaptureResult { 
						image_path = fileName,
                        thumbnail_path = hasThumbnail ? GetThumbnailPath(fileName) : string.Empty,
						selected = capturedFiles.Contains(fileName)
					} );
				}
            }
        }

        /// <summary>
        /// Writes the same keys OnSetData reads. Thumbnail paths are saved as one flat list
        /// covering all captures.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutString("dataQuestionId", questionId);
            outState.PutString("dataPlaceId", placeId);
            outState.PutFloat(DATA_IMAGE_SCALE, scale);
            outState.PutBoolean(DATA_INCLUDE_TEXT_RECOGNITION, includeTextRecognition);

            //Add selected captures
            outState.PutStringArray(DATA_IMAGE_FILES, SelectedImages.Select(x => x.image_path).ToArray());

			//Add unselected captures
			outState.PutStringArray (DATA_UNSELECTED_IMAGE_FILES, UnselectedImages.Select (x => x.image_path).ToArray ());


            outState.PutStringArray(DATA_THUMBNAIL_FILES, captureResults.AsNotNull().Select(x => x.thumbnail_path).ToArray());
            base.OnSaveInstanceState(outState);
        }

        public override void Finish()
        {
            base.Finish();
        }

        protected void Log(string message)
        {
        }

        /// <summary>
        /// New captures start selected, so they are returned unless deselected later.
        /// </summary>
        protected void OnPictureAdded(string pictureFilePath, string thumbnailFilePath)
        {
            captureResults.Add (new CaptureResult { 
                image_path = pictureFilePath,
                thumbnail_path = thumbnailFilePath,
				selected = true
            });
        }

        protected void OnRecognizedTextsAdded(List<SurveyTextRecognition> texts) {
            recognized_texts.AddRange (texts.AsNotNull ());
        }

        /// <summary>
        /// Builds the Ok result from the selected and unselected image paths as string arrays and
        /// the recognized texts as JSON. If serialization throws, the exception is tracked and the
        /// result is still set, without the texts.
        /// </summary>
        protected void UpdateResult()
        {
            var result = new Intent();
            result.PutExtra(DATA_IMAGE_FILES, SelectedImages.Select (x => x.image_path).ToArray ());
			result.PutExtra (DATA_UNSELECTED_IMAGE_FILES, UnselectedImages.Select (x => x.image_path).ToArray ());

			try {
				var json = JsonConvert.SerializeObject (recognized_texts);
				result.PutExtra (DATA_RECOGNIZED_TEXTS, json);
			} catch (System.Exception e) {
				e.TrackHandledException ();
			}

            SetResult(Result.Ok, result);
        }

        /// <summary>
        /// CreateBitmap sizes the output to the rotated bounds, so 90 degrees turns a 400x300
        /// bitmap into 300x400. The filter flag smooths the resampling.
        /// </summary>
        protected static Bitmap Rotate(Bitmap bitmap, int degree)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;

            Matrix matrix = new Matrix();
            matrix.SetRotate(degree);

            return Bitmap.CreateBitmap(bitmap, 0, 0, width, height, matrix, true);
        }

        /// <summary>
        /// Places the generated name in the app's private files directory.
        /// </summary>
        protected global::Java.IO.File GetOutputMediaFile()
        {
            return new global::Java.IO.File(FilesDir, GetOutputMediaPath());
        }

		/// <summary>
		/// Maps an image path to a bare thumbnail name: each "min-" is removed, the directory is
		/// dropped and "min-" is prefixed. Example: "dir/x.jpg" and "dir/min-x.jpg" both give
		/// "min-x.jpg". An invalid input gives an empty string.
		/// </summary>
		protected string GetThumbnailPath(string file)
		{
            if (!file.IsValid()) {
                return string.Empty;
            }

			if (file.Contains ("min-")) {
				file = file.Replace ("min-", "");
            }

			if (file.Contains ("/")) {
				// filename
				int fileIndex = file.LastIndexOf ('/') + 1;
				int fileLength = file.Length - fileIndex + 1;
				// fileLength - 1 is the length of the name after the last slash; e.g.
				// "a/b.jpg" (slash at 1, length 7) gives "b.jpg".
				string filename = $"min-{file.Substring (fileIndex, fileLength - 1)}";
				return $"{filename}";
			} else {
				return $"min-{file}";
			}
		}

        /// <summary>
        /// Joins the question id, user id, place id, creation time (spaces, slashes and colons
        /// turned into underscores), the instance GUID and a four-digit sequence number. The third
        /// call ends in "_i-0003.jpg". A missing user leaves its segment empty.
        /// </summary>
        protected string GetOutputMediaPath()
        {
            var sequenceNumber = sequenceCounter++;
            return "q-" + questionId + "_u-" + App.User?._id + "_p-" + placeId + "_t-" + creationTime.ToString().Replace(" ", "_").Replace("/", "_").Replace(":", "_")
                   + "_r-" + guid + $"_i-{ sequenceNumber.ToString("D4") }" + ".jpg";
        }

        /// <summary>
        /// Yes returns a Canceled result with DATA_DEFER_OLD_CAMERA set, so the caller can switch
        /// to the single-image camera. It also tracks the original exception as the inner exception
        /// along with the question and place ids. No Thanks keeps the activity open.
        /// </summary>
        protected virtual void OnError(System.Exception e = null)
        {
            if (IsFinishing) {
                return;
            }

            // Any exception thrown while showing the dialog is swallowed.
            try
            {
                //Fall back to old capture
                new AlertDialog.Builder(this)
                    .SetTitle("Camera Error")
                    .SetMessage("The camera ran into an error loading, would you like to close out of this camera and switch settings to use the old single-image camera?")
                    .SetPositiveButton("Yes", (view, s) =>
                    {
                        var exception = new System.Exception("User deferred multi-camera after encountering an exception", e);
                        exception.TrackHandledException(new System.Collections.Generic.Dictionary<string, string> { { "question_id", questionId }, { "place_id", placeId } });

                        var intent = new Intent();
                        intent.PutExtra(DATA_DEFER_OLD_CAMERA, true);

                        SetResult(Result.Canceled, intent);
                        Finish();
                    })
                    .SetNegativeButton("No Thanks", (view, s) =>
                    {
                        return;
                    })
                    .SetCancelable(true)
                    .Show();
            }
            catch
            {
                //This may have already closed.  Do nothing.
            }
        }

        protected void DebugTrackTime(string key)
        {
        }
    }
}
