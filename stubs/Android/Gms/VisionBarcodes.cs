// Stand-in for Google Play services Vision barcodes and text (Android.Gms.Vision.Barcodes/.Texts): barcodes are decoded for real by ZXing.Net; text is not read.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using ZXing;
using ZXing.Common;

namespace Android.Gms.Vision.Barcodes
{
	[Flags]
	public enum BarcodeFormat
	{
		AllFormats = 0,
		Code128 = 1,
		Code39 = 2,
		Code93 = 4,
		Codabar = 8,
		DataMatrix = 16,
		Ean13 = 32,
		Ean8 = 64,
		Itf = 128,
		QrCode = 256,
		UpcA = 512,
		UpcE = 1024,
		Pdf417 = 2048,
		Aztec = 4096
	}

	public class Barcode : Java.Lang.Object
	{
		public string RawValue { get; internal set; }

		public BarcodeFormat Format { get; internal set; }

		/// <summary>Where the code lies in the frame, in pixels.</summary>
		public Rect BoundingBox { get; internal set; }
	}

	/// <summary>Finds the barcodes of a frame with ZXing: each found code is one item.</summary>
	public class BarcodeDetector : Detector
	{
		static readonly Dictionary<BarcodeFormat, ZXing.BarcodeFormat> Formats = new Dictionary<BarcodeFormat, ZXing.BarcodeFormat>
		{
			{ BarcodeFormat.Code128, ZXing.BarcodeFormat.CODE_128 },
			{ BarcodeFormat.Code39, ZXing.BarcodeFormat.CODE_39 },
			{ BarcodeFormat.Code93, ZXing.BarcodeFormat.CODE_93 },
			{ BarcodeFormat.Codabar, ZXing.BarcodeFormat.CODABAR },
			{ BarcodeFormat.DataMatrix, ZXing.BarcodeFormat.DATA_MATRIX },
			{ BarcodeFormat.Ean13, ZXing.BarcodeFormat.EAN_13 },
			{ BarcodeFormat.Ean8, ZXing.BarcodeFormat.EAN_8 },
			{ BarcodeFormat.Itf, ZXing.BarcodeFormat.ITF },
			{ BarcodeFormat.QrCode, ZXing.BarcodeFormat.QR_CODE },
			{ BarcodeFormat.UpcA, ZXing.BarcodeFormat.UPC_A },
			{ BarcodeFormat.UpcE, ZXing.BarcodeFormat.UPC_E },
			{ BarcodeFormat.Pdf417, ZXing.BarcodeFormat.PDF_417 },
			{ BarcodeFormat.Aztec, ZXing.BarcodeFormat.AZTEC },
		};

		BarcodeFormat formats;

		public override SparseArray Detect(Frame frame)
		{
			var found = new SparseArray();
			if (frame == null)
				return found;
			LuminanceSource source = Luminance(frame);
			if (source == null)
				return found;
			var reader = new BarcodeReaderGeneric
			{
				AutoRotate = true,
				Options = new DecodingOptions
				{
					TryHarder = true,
					PossibleFormats = Formats.Where(f => formats == BarcodeFormat.AllFormats || formats.HasFlag(f.Key)).Select(f => f.Value).ToList()
				}
			};
			Result[] results = reader.DecodeMultiple(source);
			if (results == null)
				return found;
			for (int i = 0; i < results.Length; i++)
				found.Put(i, ToBarcode(results[i]));
			return found;
		}

		static LuminanceSource Luminance(Frame frame)
		{
			Frame.Metadata metadata = frame.GetMetadata();
			if (frame.Data != null)
				return new PlanarYUVLuminanceSource(frame.Data, metadata.Width, metadata.Height, 0, 0, metadata.Width, metadata.Height, false);
			if (frame.Bitmap == null)
				return null;
			var luminance = new BitmapLuminance(frame.Bitmap);
			return new PlanarYUVLuminanceSource(luminance.Matrix, luminance.Width, luminance.Height, 0, 0, luminance.Width, luminance.Height, false);
		}

		static Barcode ToBarcode(Result result)
		{
			ResultPoint[] points = result.ResultPoints ?? new ResultPoint[0];
			// The box spans only the points ZXing reports; for a linear code these lie along the
			// scanned line, so the box can have no height, where Play services boxes the whole
			// printed code.
			Rect box = points.Length == 0 ? new Rect() : new Rect(
				(int)points.Min(p => p.X), (int)points.Min(p => p.Y),
				(int)Math.Ceiling(points.Max(p => p.X)), (int)Math.Ceiling(points.Max(p => p.Y)));
			return new Barcode
			{
				RawValue = result.Text,
				Format = Formats.FirstOrDefault(f => f.Value == result.BarcodeFormat).Key,
				BoundingBox = box
			};
		}

		public class Builder : Java.Lang.Object
		{
			readonly BarcodeDetector detector = new BarcodeDetector();

			public Builder(Context context)
			{
			}

			public Builder SetBarcodeFormats(BarcodeFormat format)
			{
				detector.formats = format;
				return this;
			}

			public BarcodeDetector Build() => detector;
		}
	}
}

namespace Android.Gms.Vision.Texts
{
	public class TextBlock : Java.Lang.Object
	{
		public Rect BoundingBox { get; internal set; }

		public string Value { get; internal set; }
	}

	/// <summary>No text-reading model is on the device: every frame holds no text.</summary>
	public class TextRecognizer : Detector
	{
		public override SparseArray Detect(Frame frame) => new SparseArray();

		/// <summary>
		/// Always false here, where Play services reports true once its text model is on the
		/// device, so callers that check it take their no-reader path.
		/// </summary>
		public override bool IsOperational => false;

		public class Builder : Java.Lang.Object
		{
			public Builder(Context context)
			{
			}

			public TextRecognizer Build() => new TextRecognizer();
		}
	}
}
