/*
 * Records a video with the legacy Camera API and MediaRecorder, and returns the file path in the
 * DATA_VIDEO_URI extra. The caller sets quality with "dataVideoQuality" and the length limit in
 * seconds with "dataVideoLength". The activity opens the back camera when its preview surface is
 * created and only enables the record button then. Preview starts once both surface and camera
 * exist, through OnResume or SurfaceChanged. One button toggles between starting and stopping a
 * recording. A VideoRecordTimer ticks once a second to update a countdown and stops the recording
 * when the limit is reached. Recorder and preview failures show a blocking dialog that closes the
 * activity without a result.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Hardware;
using Android.Views;
using Android.Widget;
using Android.Media;
using Java.IO;
using Android.Util;
using Android.Content.PM;
using Resource = talraRel.Android.Resource;

namespace talraRel.Droid
{
	/// <summary>
	/// Counts fixed-rate timer ticks; OnInterval fires on each tick and OnComplete only on the tick
	/// where the count equals completeCount, so with 3 the third tick raises both. Events run on
	/// the timer thread.
	/// </summary>
	public class VideoRecordTimer : Java.Util.TimerTask
	{
		private int RunCount;
		private int CompleteCount;
		public event VideoRecordTimerArgs OnInterval;
		public event VideoRecordTimerArgs OnComplete;
		public delegate void VideoRecordTimerArgs(int intervalCount, int completeCount);

		public VideoRecordTimer(int completeCount)
		{
			RunCount = 0; 
			this.CompleteCount = completeCount;
		}

		public override void Run()
		{
			RunCount++;
			if (OnInterval != null)
				OnInterval(RunCount, CompleteCount);

			// Exact equality means OnComplete fires once; later ticks keep raising OnInterval
			// until the timer is cancelled.
			if (RunCount == CompleteCount)
			{
				if (OnComplete != null)
					OnComplete(RunCount, CompleteCount);
			}
		}
	}

	/// <summary>
	/// Orientation and screen-size changes are declared handled, so rotating does not recreate the
	/// activity mid-recording.
	/// </summary>
	[Activity(Label = "Recorder", Name ="com.survey.android.VideoRecordActivity", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.LayoutDirection | ConfigChanges.ScreenSize, Icon = "@drawable/Icon")]
	public class VideoRecordActivity : Activity, ISurfaceHolderCallback
	{
		/// <summary>
		/// Result extra key holding the recorded file's path.
		/// </summary>
		public static readonly string DATA_VIDEO_URI = "dataVideoUri";
		/// <summary>
		/// Passed to SetVideoEncodingBitRate, which takes bits per second.
		/// </summary>
		public static readonly int RECORDING_BITRATE = 320000;
		public static int TARGET_HEIGHT = 320;
		public static int TARGET_WIDTH = 480;
		public static int DEFAULT_MAX_VIDEO_LENGTH_SECONDS = 60;

		private enum VideoRecordState
		{
			PREVIEW,
			RECORDING,
			FINISHED
		}

		private int supportedTargetWidth;
		private int supportedTargetHeight;
		private int supportedPreviewWidth;
		private int supportedPreviewHeight;

		private Camera camera;
		private MediaRecorder recorder;
		private string path;
		private VideoView video;
		private LinearLayout timerLayout;
		private TextView timerText;
		private bool isVideoRecorded;
		private bool isPreviewRunning;
		private bool isSurfaceCreated;
		private bool isRecording;
		private ImageView magicButton;
		private ImageView switchButton;
		private VideoRecordState recordState;
		private Java.Util.Date recordStart;
		private Java.Util.Timer timer;
		private VideoRecordTimer timerTask;
		private talraRel.Android.ImageHelper_Android imageHelper;
		private string quality;
		private int length;
		private bool usingFrontCamera;

		/// <summary>
		/// Reads the quality and length extras first; a missing length becomes 0, which
		/// StartRecording turns into the 60 second default.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			quality = Intent.GetStringExtra("dataVideoQuality");
			length = Intent.GetIntExtra("dataVideoLength", 0);

			// Window features must be requested before content is added, so this precedes
			// SetContentView.
			RequestWindowFeature(WindowFeatures.NoTitle);

			base.OnCreate(bundle);

			SetContentView(Resource.Layout.VideoRecordActivity);

			video = FindViewById<VideoView>(Resource.Id.videoView1);

			timerLayout = FindViewById<LinearLayout>(Resource.Id.TimerLayout);
			timerLayout.Visibility = ViewStates.Gone;
			timerText = FindViewById<TextView>(Resource.Id.TimerText);

			magicButton = FindViewById<ImageView>(Resource.Id.MagicButton);
			magicButton.SoundEffectsEnabled = true;
			magicButton.Click += (sender, e) => { buttonClick(); };
			// Stays disabled until SurfaceCreated has tried to open the camera.
			magicButton.Enabled = false;

			updateButton();

			switchButton = FindViewById<ImageView>(Resource.Id.SwitchButton);
			switchButton.Click += (sender, e) => { SwitchCamera(); };


			imageHelper = new talraRel.Android.ImageHelper_Android();
			
			video.KeepScreenOn = true;
			ISurfaceHolder holder = video.Holder;
			holder.AddCallback(this);
			holder.SetType(SurfaceType.PushBuffers);
		}

		/// <summary>
		/// In PREVIEW the button starts recording; in any other state it stops, keeps the locked
		/// orientation during teardown and returns the result.
		/// </summary>
		private void buttonClick()
		{
			switch (recordState)
			{
				case VideoRecordState.PREVIEW:
					StartRecording();
					break;
				default:
					magicButton.Enabled = false;
					StopRecording(true);
					FinishRecording();
					break;
			}

			updateButton();
		}
        


		/// <summary>
		/// Only switches while not recording. The current preview is stopped and the camera
		/// released before the other one is opened, since only one Camera instance can be open.
		/// </summary>
		private void SwitchCamera()
		{
			try
			{
				if (!isRecording)
				{
					if (usingFrontCamera)
					{
						StopPreview();
						ReleaseCamera();
						camera = Camera.Open(); // opens the 'back' camera
						StartPreview();
						usingFrontCamera = false;
					}
					else
					{
						int frontCameraId = GetFrontCameraId();

						// GetFrontCameraId returns 0 both when none is found and when the front
						// camera has id 0, and this test takes the alert branch in both cases.
						if (frontCameraId != 0)
						{
							StopPreview();
							ReleaseCamera();
							camera = Camera.Open(frontCameraId); // opens the 'front' camera
							StartPreview();
							usingFrontCamera = true;
						}
						else
						{
							TrackingHelper.TrackEvent("Camera", "Front Camera", "Failed");
							new AlertDialog.Builder(this)
								.SetTitle("Camera")
								.SetMessage("Could not start front camera. Please contact support.")
								.SetPositiveButton("OK", (sender, e) => { })
								.Create()
								.Show();
						}
					}
				}
			}
			catch (Java.Lang.Exception ex)
			{
				TrackingHelper.TrackEvent("Camera", "Switching Camera", "Failed");
				TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Error);
			}
			
		}

		private void updateButton()
		{
			switch (recordState)
			{
				case VideoRecordState.RECORDING:
					magicButton.SetImageResource(Resource.Drawable.stop);
					break;
				default:
					magicButton.SetImageResource(Resource.Drawable.rec);
					break;
			}
		}

		/// <summary>
		/// Leaving the activity stops an active recording with orientation unlocked and halts the
		/// preview; the camera itself is released only in SurfaceDestroyed.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();

			if (isRecording)
				StopRecording();

			StopPreview();
		}

		/// <summary>
		/// StartPreview returns early until the surface exists and a camera is open, so on first
		/// launch the preview actually starts from SurfaceChanged.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();

			StartPreview();
		}

		/// <summary>
		/// The timer is cancelled so no tick reaches a destroyed activity.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (timer != null)
				timer.Cancel();

			if (recorder != null)
			{
				recorder.Release();
				recorder.Dispose();
				recorder = null;
			}
		}


        /// <summary>
        /// Start recording a video
        /// </summary>
        private void StartRecording()
        {       
			// The file name has one-second resolution in UTC, and the file goes in the folder
			// returned for MyDocuments.
			string fileName = "iSurvey-Merchandiser_" + System.DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss") + ".mp4";
			path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) + "/" + fileName;

			recorder = new MediaRecorder();

			// Sizes are computed while this activity still holds the camera, before it is unlocked
			// for the recorder.
			SetSupportedSize();

			// MediaRecorder can only use the camera after the owning process unlocks it.
			UnlockCamera();

			try
			{
				if (camera != null)
					recorder.SetCamera(camera);
				else
				{
					ShowRecorderError("Start recording failed.");
					return;
				}
				

			} catch (Java.Lang.Exception ex)
			{
				ShowRecorderError("Start recording failed.");
				TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Error);
				return;
			}

			recorder.SetVideoSource(VideoSource.Camera);
			recorder.SetAudioSource(AudioSource.Default);

			// Any exception from the profile lookup drops to manual MPEG-4/H.264/AAC settings;
			// anything other than "high", ignoring case, gives the low profile.
			try
			{
				if (quality.ToLower() == "high")
					recorder.SetProfile(CamcorderProfile.Get(CamcorderQuality.High));
				else
					recorder.SetProfile(CamcorderProfile.Get(CamcorderQuality.Low));
				
			}
			catch
			{
				// HUAWEI and others may not suppport above codec, so we do these values manually
				recorder.SetOutputFormat(OutputFormat.Mpeg4);
				recorder.SetVideoEncoder(VideoEncoder.H264);
				recorder.SetAudioEncoder(AudioEncoder.Aac);
			}

			if (usingFrontCamera)
			{
				// Front camera doesn't have a proper way to get dynamic orientation, so we flip it
				recorder.SetOrientationHint(270);
			}
			else
				recorder.SetOrientationHint(GetCurrentOrientationDegrees());

			// Set after the profile so it overrides the profile's bitrate.
			recorder.SetVideoEncodingBitRate(RECORDING_BITRATE);

			// A missing or zero length extra falls back to 60 seconds, so 30 gives a 30000 ms
			// recorder limit. The on-screen countdown uses this length too.
			length = length == 0 ? DEFAULT_MAX_VIDEO_LENGTH_SECONDS : length;
			recorder.SetMaxDuration(length * 1000);
			
			// Locks rotation to the current landscape or portrait family while recording;
			// StopRecording sets it back to unspecified unless asked to keep it.
			if (Resources.Configuration.Orientation == global::Android.Content.Res.Orientation.Landscape)	
				RequestedOrientation = ScreenOrientation.SensorLandscape;
			else
				RequestedOrientation = ScreenOrientation.SensorPortrait;

			// Zero means SetSupportedSize found no video size that fits the view, so the profile's
			// size stays in effect.
			if (supportedTargetHeight != 0 && supportedTargetWidth != 0)
				recorder.SetVideoSize(supportedTargetWidth, supportedTargetHeight);

			// Only IllegalStateException and IOException from setup are caught; both release the
			// recorder and show the error dialog, which closes the activity.
			try
			{
				recorder.SetOutputFile(path);

				recorder.Prepare();
				recorder.Start();
			}
			catch (Java.Lang.IllegalStateException ex)
			{
				if (recorder != null)
					recorder.Release();

				ShowRecorderError(ex.Message);
				return;
			}
			catch (Java.IO.IOException ex2)
			{
				if (recorder != null)
					recorder.Release();

				ShowRecorderError(ex2.Message);
				return;
			}

			// These flags change only after Start succeeds, so a failed start leaves the activity
			// in PREVIEW with nothing to return.
			isVideoRecorded = true;
			isRecording = true;
			recordState = VideoRecordState.RECORDING;
			StartTimer();
		}

		private void StartTimer()
		{
			recordStart = new Java.Util.Date();

			if (timer != null)
				timer.Cancel();

			// Starts the display at the full limit, e.g. 60000 ms shows "01:00". Each tick then
			// shows (length - ticks) seconds.
			UpdateTimerText(length * 1000);
			timer = new Java.Util.Timer();
			timerTask = new VideoRecordTimer(length);
			// Ticks arrive on the timer thread, so the text update is posted to the UI thread;
			// tick 1 of 60 shows 59000 ms as "00:59".
			timerTask.OnInterval += (intervalCount, completeCount) => {
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
				{
					var ms = ((double)(completeCount - intervalCount) * 1000);
					UpdateTimerText(ms);
				});
			};

			// Called on the timer thread; OnTimerReached posts its own dialog to the UI thread.
			timerTask.OnComplete += (intervalCount, completeCount) => {
				OnTimerReached();
			};
			
			// The first tick comes after one second, then one per second, so OnComplete fires
			// about length seconds after the start.
			timer.ScheduleAtFixedRate(timerTask, 1000, 1000);

			timerLayout.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Adds the milliseconds to DateTime's zero value and shows only minutes and seconds, so
		/// 90000 shows "01:30" and values of an hour or more wrap around.
		/// </summary>
		private void UpdateTimerText(double remainingMS)
		{
			var time = new DateTime();
			time = time.AddMilliseconds(remainingMS);
			timerText.Text = time.ToString("mm:ss");
		}

		/// <summary>
		/// The state check skips the dialog if the recording was already stopped another way. Both
		/// the button and cancelling the dialog return the result, so the user cannot stay in the
		/// activity after the limit.
		/// </summary>
		private void OnTimerReached()
		{
			if (recordState.Equals(VideoRecordState.RECORDING))
			{
				StopRecording();

				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {

					var alert = new AlertDialog.Builder(this)
						.SetMessage(string.Format("Maximum record time reached ({0} seconds).",
							length))
						.SetPositiveButton("Complete Recording", (sender, e) =>
						{
							FinishRecording();
						}).Create();

					alert.Show();
					alert.CancelEvent += (sender, e) =>
					{
						FinishRecording();
					};

				});
				
			}
		}

		/// <summary>
		/// Stops the recording
		/// We need to do this to set out file, releases the camera, etc.
		/// </summary>
		private void StopRecording(bool retainOrientation = false)
		{
			// Cleared first so SwitchCamera is allowed again once the recorder is torn down.
			isRecording = false;

			if (timer != null)
				timer.Cancel();

			if (recorder != null)
			{
				// MediaRecorder.Stop throws when no valid data was captured, for example right
				// after starting; the video is then marked unusable so FinishRecording returns no
				// result.
				try
				{
					recorder.Stop();
					recorder.Release();
				}
				catch
				{
					isVideoRecorded = false;
				}
			}

			if (!retainOrientation)
				RequestedOrientation = ScreenOrientation.Unspecified;

			recordState = VideoRecordState.PREVIEW;


			// Can be reached from the timer thread through OnTimerReached, so the view changes are
			// posted to the UI thread.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {

				timerLayout.Visibility = ViewStates.Gone;
				updateButton();

			});
		}

		/// <summary>
		/// An empty message shows nothing and leaves isVideoRecorded unchanged; otherwise the
		/// dialog cannot be dismissed, and its only button closes the activity without setting a
		/// result.
		/// </summary>
		private void ShowRecorderError(string message)
		{
			if (string.IsNullOrEmpty(message))
				return;

			isVideoRecorded = false;
			AlertDialog.Builder builder = new AlertDialog.Builder(this);
			builder.SetTitle("Recorder Could Not Start");
			var stringBuilder = new Java.Lang.StringBuilder();
			stringBuilder.Append(message);
			stringBuilder.Append("\n\nPlease use the \"Use Legacy Recorder\" option in the Help page if this issue persists.");
			builder.SetMessage(stringBuilder.ToString());

			builder.SetCancelable(false);

			// Set up the buttons
			builder.SetPositiveButton("Okay", (sender, e) =>
			{
				Finish();
			});

			builder.Show();
		}

		/// <summary>
		/// Sets Result.Ok with the path only when a recording succeeded; otherwise the activity
		/// finishes without setting a result.
		/// </summary>
		private void FinishRecording()
		{
			if (isVideoRecorded)
			{
				Intent intent = new Intent();
				intent.PutExtra(DATA_VIDEO_URI, path);

				SetResult(Result.Ok, intent);
			}

			Finish();
		}

		/// <summary>
		/// Opens the back camera and returns whether that worked; on failure the exception text is
		/// copied to the clipboard instead of being shown.
		/// </summary>
		private bool GetCamera()
		{
			try
			{
				if (camera != null)
					UnlockCamera();

				camera = global::Android.Hardware.Camera.Open(); // opens the 'back' camera

				return true;
			}
			catch (Java.Lang.Exception ex)
			{				
				var clipboard_2 = (ClipboardManager)GetSystemService("clipboard");
				clipboard_2.PrimaryClip = ClipData.NewPlainText("Merch Error", ex.ToString());
			}

			return false;
		}

		/// <returns>0 if camera not found</returns>
		public int GetFrontCameraId()
		{
			// Returns the first front-facing camera id, or 0 when none is found or querying the
			// cameras throws.
			try
			{
				for (int i = 0; i < Camera.NumberOfCameras; i++)
				{
					var info = new Camera.CameraInfo();
					Camera.GetCameraInfo(i, info);
					if (info.Facing == CameraFacing.Front)
						return i;
				}

				return 0;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Unlock the camera to allow the MediaRecorder to take control
		/// </summary>
		private void UnlockCamera()
		{
			// Java exceptions from Unlock are ignored, so the recorder setup that follows decides
			// whether recording can start.
			if (camera == null)
				return;

			try
			{
				camera.Unlock();
			}
			catch (Java.Lang.Exception)
			{
			}

		}

		/// <summary>
		/// Releases the camera back to the operating system
		/// </summary>
		private void ReleaseCamera()
		{
			// The field is cleared only when Release succeeds.
			if (camera == null)
				return;

			try
			{
				camera.Release();
				camera = null;
			}
			catch (Java.Lang.Exception)
			{
			}
		}

		/// <summary>
		/// Copy the test to the clipboard
		/// USed for debugging
		/// </summary>
		/// <param name="toCopy">The text to copy</param>
		private void CopyClip(string toCopy)
		{
			var clipboard = (ClipboardManager)GetSystemService("clipboard");
			clipboard.PrimaryClip = ClipData.NewPlainText("title", toCopy);
		}

		/// <summary>
		/// Surface Changes
		/// </summary>
		public void SurfaceChanged(ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
		{
			// Restarting on every surface change applies the new preview size and display
			// orientation.
			StopPreview();
			StartPreview();
		}

		/// <summary>
		/// Surface created
		/// </summary>
		public void SurfaceCreated(ISurfaceHolder holder)
		{
			isSurfaceCreated = true;

			// usingFrontCamera is reset only when the back camera opened; the button is enabled
			// either way.
			if (GetCamera())
				usingFrontCamera = false;

			magicButton.Enabled = true;
		}

		/// <summary>
		/// Surface destroyed
		/// </summary>
		public void SurfaceDestroyed(ISurfaceHolder holder)
		{
			// Disabling the button first prevents a recording from being started without a surface
			// or camera.
			isSurfaceCreated = false;
			magicButton.Enabled = false;

			UnlockCamera();
			ReleaseCamera();
		}

		/// <summary>
		/// Starts the preview
		/// </summary>
		private void StartPreview()
		{
			// Called from OnResume, SurfaceChanged and SwitchCamera, and does nothing unless all
			// three preconditions hold.
			if (isPreviewRunning || !isSurfaceCreated || camera == null)
				return;

			if (video?.Holder != null)
			{
				// get the parameters so we can do a few more settings 
				Camera.Parameters camParams = camera.GetParameters();

				// Recomputed on each start because the view's size and the screen rotation may
				// have changed.
				SetSupportedSize();

				if (supportedPreviewWidth != 0 && supportedPreviewHeight != 0)
					camParams.SetPreviewSize(supportedPreviewWidth, supportedPreviewHeight);

				// okey, the camera is all set, so reset it with the new settings
				camera.SetParameters(camParams);

				camera.SetPreviewDisplay(video.Holder);
				// Uses the same rotation table as the recording hint, so preview and file share an
				// orientation for the back camera.
				camera.SetDisplayOrientation(GetCurrentOrientationDegrees());


				try
				{
					camera.StartPreview();
				}
				catch (Java.Lang.Exception ex)
				{
					ShowRecorderError("Camera preview failed.");
					TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.Error);
					return;
				}

				// Left false if StartPreview threw, so a later call will try again.
				isPreviewRunning = true;
			}
		}

		/// <summary>
		/// Stops the preview
		/// </summary>
		private void StopPreview()
		{
			// The flag is cleared even without a camera, so the next StartPreview is not blocked.
			if (camera != null)
			{
				camera.StopPreview();
			}
			isPreviewRunning = false;
		}

		/// <summary>
		/// Sets the supported recording size and preview size
		/// </summary>
		protected void SetSupportedSize()
		{
			if (camera == null)
				return;

			global::Android.Hardware.Camera.Parameters cameraParams = camera.GetParameters();

			// The methods get' something'list are not supported on all 
			// phones. If we know it isn't supported, set the default size 
			// to the view size
			IList<Camera.Size> videoSizes = cameraParams.SupportedVideoSizes;

			IList<Camera.Size> previewSizes = cameraParams.SupportedPreviewSizes;
			// Devices that report no separate video sizes use the preview sizes for both passes.
			if (videoSizes == null)
			{
				videoSizes = previewSizes;
			}

			// initial settings, which will be overridden
			// on the first round of testing... hopfully
			int lastDiff = Int32.MaxValue;
			// Zero means no candidate fitted; callers then leave the size at its default.
			supportedTargetWidth = 0;
			supportedTargetHeight = 0;
			// Sizes are reported in landscape, so a portrait view is compared turned.
			bool swapSize = GetCurrentOrientationDegrees() % 180 == 90;
			var targetWidth = swapSize ? video.Height : video.Width;
			var targetHeight = swapSize ? video.Width : video.Height;

			// Picks the size that fits within the target with the smallest total shortfall: for a
			// 1280x720 target, 1920x1080 is rejected, 1280x720 scores 0 and wins, and 640x480
			// would score 880.
			foreach (Camera.Size size in videoSizes)
			{
				if (size.Width <= targetWidth && size.Height <= targetHeight)
				{
					int newDiff = Math.Abs(size.Width - targetWidth) + Math.Abs(size.Height - targetHeight);

					if (newDiff < lastDiff)
					{
						lastDiff = newDiff;

						supportedTargetWidth = size.Width;
						supportedTargetHeight = size.Height;
					}
				}
			}

			// The preview pass starts afresh, independent of the best video size.
			lastDiff = Int32.MaxValue;
			supportedPreviewWidth = 0;
			supportedPreviewHeight = 0;
			foreach (Camera.Size size in previewSizes)
			{
				if (size.Width <= targetWidth && size.Height <= targetHeight)
				{
					int newDiff = Math.Abs(size.Width - targetWidth) + Math.Abs(size.Height - targetHeight);

					if (newDiff < lastDiff)
					{
						lastDiff = newDiff;

						supportedPreviewWidth = size.Width;
						supportedPreviewHeight = size.Height;
					}
				}
			}
		}

		/// <summary>
		/// Maps display rotation to the camera rotation: Rotation0 (the default case) gives 90,
		/// Rotation90 0, Rotation180 270 and Rotation270 180.
		/// </summary>
		private int GetCurrentOrientationDegrees()
		{
			switch (WindowManager.DefaultDisplay.Rotation)
			{
				case SurfaceOrientation.Rotation90:
					return 0;
				case SurfaceOrientation.Rotation180:
					return 270;
				case SurfaceOrientation.Rotation270:
					return 180;
			}

			return 90;
		}
    }
}
