// Stand-in for Google Play services Vision (Android.Gms.Vision): detectors, frames and the camera source that feeds them frames.
using System;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Java.Nio;

namespace Android.Gms.Vision
{
	public enum FrameRotation
	{
		Rotation0 = 0,
		Rotation90 = 1,
		Rotation180 = 2,
		Rotation270 = 3
	}

	/// <summary>
	/// An image to detect in: a bitmap, or camera data in NV21 (its first width×height bytes are
	/// the grey levels).
	/// </summary>
	public class Frame : Java.Lang.Object
	{
		readonly Metadata metadata = new Metadata();

		internal Bitmap Bitmap { get; private set; }

		internal byte[] Data { get; private set; }

		public Metadata GetMetadata() => metadata;

		/// <summary>The frame's bytes: the camera's NV21 data, or one grey byte a pixel of a bitmap.</summary>
		public ByteBuffer GrayscaleImageData => ByteBuffer.Wrap(Data ?? Grey(Bitmap));

		static byte[] Grey(Bitmap bitmap)
		{
			var luminance = new BitmapLuminance(bitmap);
			return luminance.Matrix;
		}

		public class Metadata : Java.Lang.Object
		{
			public int Width { get; internal set; }

			public int Height { get; internal set; }

			public FrameRotation Rotation { get; internal set; }

			public int Format { get; internal set; } = -1;
		}

		public class Builder : Java.Lang.Object
		{
			readonly Frame frame = new Frame();

			public Builder SetBitmap(Bitmap image)
			{
				frame.Bitmap = image;
				frame.Data = null;
				frame.metadata.Width = image.Width;
				frame.metadata.Height = image.Height;
				frame.metadata.Format = -1;
				return this;
			}

			internal Builder SetImageData(byte[] data, int width, int height, int format)
			{
				frame.Data = data;
				frame.Bitmap = null;
				frame.metadata.Width = width;
				frame.metadata.Height = height;
				frame.metadata.Format = format;
				return this;
			}

			public Builder SetRotation(FrameRotation rotation)
			{
				frame.metadata.Rotation = rotation;
				return this;
			}

			public Frame Build() => frame;
		}
	}

	/// <summary>Finds items in frames; frames from a camera source go through Detect to the processor.</summary>
	public abstract class Detector : Java.Lang.Object
	{
		IProcessor processor;

		public abstract SparseArray Detect(Frame frame);

		public virtual bool IsOperational => true;

		public virtual bool SetFocus(int id) => false;

		public void SetProcessor(IProcessor processor)
		{
			this.processor = processor;
		}

		internal void ReceiveFrame(Frame frame)
		{
			// One frame at a time, as a detector takes them.
			lock (this)
			{
				SparseArray items = Detect(frame);
				processor?.ReceiveDetections(new Detections(items ?? new SparseArray(), frame.GetMetadata(), IsOperational));
			}
		}

		public interface IProcessor
		{
			void ReceiveDetections(Detections detections);

			void Release();
		}

		public class Detections : Java.Lang.Object
		{
			internal Detections(SparseArray items, Frame.Metadata metadata, bool operational)
			{
				DetectedItems = items;
				FrameMetadata = metadata;
				DetectorIsOperational = operational;
			}

			public SparseArray DetectedItems { get; }

			internal Frame.Metadata FrameMetadata { get; }

			internal bool DetectorIsOperational { get; }
		}
	}

	/// <summary>Hands each detected item to a tracker of its own.</summary>
	public class MultiProcessor : Java.Lang.Object
	{
	}

	/// <summary>
	/// The camera as a detector sees it: once started, it gives its detector the device camera's
	/// current picture as an NV21 frame, five times a second, on a thread of its own.
	/// </summary>
	public class CameraSource : Java.Lang.Object
	{
		const int FrameIntervalMs = 200;
		const int Nv21 = 17;

		Detector detector;
		Thread thread;
		volatile bool running;

		public CameraSource Start(ISurfaceHolder surfaceHolder)
		{
			if (running)
				return this;
			running = true;
			thread = new Thread(Run) { IsBackground = true, Name = "CameraSource" };
			thread.Start();
			return this;
		}

		public void Stop()
		{
			running = false;
			thread = null;
		}

		void Run()
		{
			string shownPicture = null;
			Frame frame = null;
			// A camera stopped and started again leaves its earlier thread, which ends here.
			while (running && thread == Thread.CurrentThread)
			{
				string picture = Host.CameraPicture;
				if (picture != shownPicture)
				{
					shownPicture = picture;
					frame = picture == null ? null : CameraFrame(picture);
				}
				if (frame != null)
					detector.ReceiveFrame(frame);
				Thread.Sleep(FrameIntervalMs);
			}
		}

		static Frame CameraFrame(string picture)
		{
			Bitmap bitmap = BitmapFactory.DecodeFile(picture);
			if (bitmap == null)
				return null;
			var luminance = new BitmapLuminance(bitmap);
			byte[] nv21 = luminance.ToNv21();
			return new Frame.Builder()
				.SetImageData(nv21, luminance.Width, luminance.Height, Nv21)
				.SetRotation(FrameRotation.Rotation0)
				.Build();
		}

		public class Builder : Java.Lang.Object
		{
			readonly CameraSource source = new CameraSource();

			public Builder(Context context, Detector detector)
			{
				source.detector = detector;
			}

			public Builder SetAutoFocusEnabled(bool autoFocusEnabled) => this;

			public CameraSource Build() => source;
		}
	}
}
