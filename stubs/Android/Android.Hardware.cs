// Stands in for Android.Hardware (+Camera2): the device's two cameras, whose picture is the host's file (Host.CameraPicture, else a plain grey frame), and its sensors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using SkiaSharp;

namespace Android.Hardware
{
	/// <summary>
	/// Answers camera and sensor calls with fixed values: two cameras whose frames and JPEGs come
	/// from Camera.PictureBytes, Camera2 callbacks posted to a looper, and sensors that report
	/// nothing. No camera permission is checked, unlike Android.
	/// </summary>
	public enum CameraFacing { Back = 0, Front = 1 }

	// A legacy camera: id 0 faces back (sensor turned 90°), id 1 faces front (270°).
	public class Camera : Java.Lang.Object
	{
		readonly int id;
		Parameters parameters = new Parameters();
		SurfaceTexture previewTexture;
		bool previewing, released;

		Camera(int id) { this.id = id; }

		public static int NumberOfCameras => 2;
		public static Camera Open() => Open(0);
		public static Camera Open(int cameraId)
		{
			if (cameraId < 0 || cameraId >= NumberOfCameras) throw new Java.Lang.RuntimeException("Fail to connect to camera service");
			return new Camera(cameraId);
		}

		public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo)
		{
			cameraInfo.Facing = cameraId == 1 ? CameraFacing.Front : CameraFacing.Back;
			cameraInfo.Orientation = cameraId == 1 ? 270 : 90;
		}

		void Check() { if (released) throw new Java.Lang.RuntimeException("Camera is being used after Camera.release() was called"); }

		public Parameters GetParameters() { Check(); return parameters.Copy(); }
		public void SetParameters(Parameters p) { Check(); parameters = p.Copy(); }
		/// <summary>
		/// The degrees are ignored in this stub, so the preview is never rotated, unlike Android,
		/// which turns the preview display.
		/// </summary>
		public void SetDisplayOrientation(int degrees) => Check();
		public void SetPreviewDisplay(ISurfaceHolder holder) => Check();
		public void SetPreviewTexture(SurfaceTexture surfaceTexture) { Check(); previewTexture = surfaceTexture; }
		public void Unlock() => Check();

		public void StartPreview()
		{
			Check();
			previewing = true;
			if (previewTexture != null) previewTexture.Frame = Frame(parameters.previewSize);
		}

		public void StopPreview() => previewing = false;
		public void Release() { released = true; previewing = false; }

		public void AutoFocus(IAutoFocusCallback cb)
		{
			Check();
			// Focus always succeeds in this stub; Android passes false when the lens could not
			// focus.
			Looper.MainLooper.Post(() => { if (!released) cb?.OnAutoFocus(true, this); }, 0);
		}

		// The JPEG the sensor gives: the host's picture file as it is, else a grey frame of the picture size. The preview stops, as on a device.
		public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
		{
			// The shutter and raw callbacks are never called here; Android calls the shutter
			// callback, when one is given, as the picture is taken.
			Check();
			if (!previewing) throw new Java.Lang.RuntimeException("takePicture failed");
			previewing = false;
			var bytes = PictureBytes(parameters.pictureSize);
			Looper.MainLooper.Post(() => { if (!released) jpeg?.OnPictureTaken(bytes, this); }, 0);
		}

		internal static byte[] PictureBytes(Size size)
		{
			var file = Host.CameraPicture;
			if (file != null && File.Exists(file)) return File.ReadAllBytes(file);
			using var bmp = new SKBitmap(size.Width, size.Height);
			bmp.Erase(new SKColor(128, 128, 128));
			using var img = SKImage.FromBitmap(bmp);
			using var data = img.Encode(SKEncodedImageFormat.Jpeg, 90);
			return data.ToArray();
		}

		internal static Bitmap Frame(Size size)
		{
			var bytes = PictureBytes(size);
			return BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
		}

		public interface IPictureCallback : IJavaObject { void OnPictureTaken(byte[] data, Camera camera); }
		public interface IShutterCallback : IJavaObject { void OnShutter(); }
		public interface IAutoFocusCallback : IJavaObject { void OnAutoFocus(bool success, Camera camera); }

		public class CameraInfo : Java.Lang.Object
		{
			public CameraFacing Facing { get; set; }
			public int Orientation { get; set; }
		}

		public class Size : Java.Lang.Object
		{
			public Size(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class Parameters : Java.Lang.Object
		{
			public const string FlashModeOff = "off";
			public const string FlashModeOn = "on";
			public const string FocusModeContinuousPicture = "continuous-picture";

			internal Size previewSize = new Size(1920, 1080), pictureSize = new Size(4032, 3024);

			public IList<Size> SupportedPictureSizes => new List<Size> { new Size(4032, 3024), new Size(3264, 2448), new Size(1920, 1080), new Size(1280, 720), new Size(640, 480) };
			public IList<Size> SupportedPreviewSizes => new List<Size> { new Size(1920, 1080), new Size(1280, 720), new Size(960, 720), new Size(640, 480) };
			public IList<Size> SupportedVideoSizes => new List<Size> { new Size(1920, 1080), new Size(1280, 720), new Size(640, 480) };
			public IList<string> SupportedFocusModes => new List<string> { "auto", FocusModeContinuousPicture, "continuous-video" };
			public string FlashMode { get; set; } = FlashModeOff;
			public string FocusMode { get; set; } = "auto";

			public void SetPreviewSize(int width, int height) => previewSize = new Size(width, height);
			public void SetPictureSize(int width, int height) => pictureSize = new Size(width, height);

			internal Parameters Copy() => new Parameters { previewSize = previewSize, pictureSize = pictureSize, FlashMode = FlashMode, FocusMode = FocusMode };
		}
	}

	public enum SensorType { Accelerometer = 1, MagneticField = 2, RotationVector = 11 }
	public enum SensorStatus { Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }
	public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }

	public class Sensor : Java.Lang.Object
	{
		internal Sensor(SensorType type) { Type = type; }
		public SensorType Type { get; }
	}

	public class SensorEvent : Java.Lang.Object
	{
		internal SensorEvent(Sensor sensor, float[] values) { Sensor = sensor; Values = values; }
		public Sensor Sensor { get; }
		public IList<float> Values { get; }
	}

	public interface ISensorEventListener : IJavaObject
	{
		void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy);
		void OnSensorChanged(SensorEvent e);
	}

	// The device's accelerometer and rotation vector; the Device program feeds them no readings, so a registered listener gets none.
	public class SensorManager : Java.Lang.Object
	{
		public Sensor GetDefaultSensor(SensorType type) => new Sensor(type);
		public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriod) => true;
		public void UnregisterListener(ISensorEventListener listener) { }
	}
}

namespace Android.Hardware.Camera2
{
	public enum LensFacing { Front = 0, Back = 1, External = 2 }
	public enum CameraTemplate { Preview = 1, StillCapture = 2, Record = 3 }
	public enum ControlAFMode { Off = 0, Auto = 1, ContinuousVideo = 3, ContinuousPicture = 4 }
	public enum CameraError { CameraInUse = 1, MaxCamerasInUse = 2, CameraDisabled = 3, CameraDevice = 4, CameraService = 5 }

	public class CameraAccessException : Java.Lang.Exception
	{
		public CameraAccessException(string message) : base(message) { }
	}

	public sealed class CameraCharacteristics : Java.Lang.Object
	{
		public sealed class Key : Java.Lang.Object
		{
			internal Key(string name) { Name = name; }
			internal string Name { get; }
		}

		public static readonly Key LensFacing = new Key("android.lens.facing");
		readonly string id;
		internal CameraCharacteristics(string id) { this.id = id; }

		/// <summary>
		/// Only the lens-facing key gives a value in this stub; any other key gives null, unlike
		/// Android, which reports the camera's characteristics.
		/// </summary>
		public Java.Lang.Object Get(Key key) =>
			key == LensFacing ? (Java.Lang.Object)(int)(id == "1" ? Camera2.LensFacing.Front : Camera2.LensFacing.Back) : null;
	}

	// Camera "0" faces back, "1" front; opening and sessions answer on the main loop.
	public class CameraManager : Java.Lang.Object
	{
		public string[] GetCameraIdList() => new[] { "0", "1" };

		public CameraCharacteristics GetCameraCharacteristics(string cameraId)
		{
			if (!GetCameraIdList().Contains(cameraId)) throw new Java.Lang.IllegalArgumentException("No such camera: " + cameraId);
			return new CameraCharacteristics(cameraId);
		}

		public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
		{
			GetCameraCharacteristics(cameraId);
			var device = new CameraDevice(cameraId);
			(handler?.Looper ?? Looper.MainLooper).Post(() => callback.OnOpened(device), 0);
		}
	}

	public class CameraDevice : Java.Lang.Object
	{
		internal CameraDevice(string id) { Id = id; }
		public string Id { get; }
		internal bool closed;

		public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
		{
			if (closed) throw new CameraAccessException("CAMERA_CLOSED");
			var session = new CameraCaptureSession(this);
			var looper = handler?.Looper ?? Looper.MainLooper;
			looper.Post(() => { callback.OnConfigured(session); callback.OnReady(session); }, 0);
		}

		public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType)
		{
			if (closed) throw new CameraAccessException("CAMERA_CLOSED");
			return new CaptureRequest.Builder(templateType);
		}

		/// <summary>
		/// Only marks the device closed; Android also calls the StateCallback's OnClosed, which
		/// this stub never does.
		/// </summary>
		public void Close() => closed = true;

		public abstract class StateCallback : Java.Lang.Object
		{
			public abstract void OnOpened(CameraDevice camera);
			public abstract void OnDisconnected(CameraDevice camera);
			public abstract void OnError(CameraDevice camera, [GeneratedEnum] CameraError error);
			public virtual void OnClosed(CameraDevice camera) { }
		}
	}

	public class CameraCaptureSession : Java.Lang.Object
	{
		readonly CameraDevice device;
		internal CameraCaptureSession(CameraDevice device) { this.device = device; }
		CaptureRequest repeating;
		int sequence;

		// The preview repeats on the request's targets; each surface shows the camera's picture.
		public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
		{
			// The listener and handler are ignored: no OnCaptureCompleted call ever comes, unlike
			// Android, which reports each finished capture.
			if (device.closed) throw new CameraAccessException("CAMERA_CLOSED");
			repeating = request;
			return ++sequence;
		}

		public void Close() => repeating = null;

		public abstract class StateCallback : Java.Lang.Object
		{
			public abstract void OnConfigured(CameraCaptureSession session);
			public abstract void OnConfigureFailed(CameraCaptureSession session);
			public virtual void OnReady(CameraCaptureSession session) { }
			public virtual void OnClosed(CameraCaptureSession session) { }
			public virtual void OnSurfacePrepared(CameraCaptureSession session, Surface surface) { }
		}

		public abstract class CaptureCallback : Java.Lang.Object
		{
			public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result) { }
			public virtual void OnCaptureFailed(CameraCaptureSession session, CaptureRequest request, CaptureFailure failure) { }
		}
	}

	public class CaptureRequest : Java.Lang.Object
	{
		public static readonly CameraCharacteristics.Key ControlAfMode = new CameraCharacteristics.Key("android.control.afMode");
		internal readonly Dictionary<CameraCharacteristics.Key, Java.Lang.Object> values = new Dictionary<CameraCharacteristics.Key, Java.Lang.Object>();
		internal readonly List<Surface> targets = new List<Surface>();
		internal CameraTemplate Template { get; set; }

		public sealed class Builder : Java.Lang.Object
		{
			readonly CaptureRequest request = new CaptureRequest();
			internal Builder(CameraTemplate template) { request.Template = template; }
			public void AddTarget(Surface outputTarget) => request.targets.Add(outputTarget);
			public void Set(CameraCharacteristics.Key key, Java.Lang.Object value) => request.values[key] = value;
			/// <summary>
			/// Build gives the builder's own request each time, so later Set or AddTarget calls
			/// change requests already built; Android's Build returns a new copy.
			/// </summary>
			public CaptureRequest Build() => request;
		}
	}

	public class CaptureResult : Java.Lang.Object { }
	public class TotalCaptureResult : CaptureResult { }
	public class CaptureFailure : Java.Lang.Object { }
}

namespace Android.Hardware.Camera2.Params
{
	// The output sizes a camera offers; 001 names the namespace only.
	public sealed class StreamConfigurationMap : Java.Lang.Object { }
}
