// Stands in for Android.Graphics (+Drawables, Pdf) over SkiaSharp: bitmaps decoded, transformed and encoded for real, canvases that draw, colours, paths, YUV frames and PDF documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly uint argb;
		public Color(int argb) { this.argb = unchecked((uint)argb); }
		public Color(int r, int g, int b, int a = 255) { argb = (uint)((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)); }

		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;
		public int ToArgb() => unchecked((int)argb);
		public static implicit operator int(Color c) => c.ToArgb();
		internal SKColor Sk => new SKColor(argb);

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
		public static Color Rgb(int red, int green, int blue) => Argb(255, red, green, blue);

		// #RRGGBB, #AARRGGBB or a colour name, as Android parses them.
		public static Color ParseColor(string colorString)
		{
			// Only the names below are known, so others that Android accepts, such as cyan,
			// magenta, yellow and darkgray, throw here; bad hex digits throw FormatException from
			// Convert rather than Java's IllegalArgumentException.
			if (colorString != null && colorString.StartsWith("#"))
			{
				var hex = colorString.Substring(1);
				var v = Convert.ToUInt32(hex, 16);
				if (hex.Length == 6) return new Color(unchecked((int)(0xFF000000 | v)));
				if (hex.Length == 8) return new Color(unchecked((int)v));
			}
			switch (colorString?.ToLowerInvariant())
			{
				case "black": return Black;
				case "white": return White;
				case "red": return Argb(255, 255, 0, 0);
				case "green": return Argb(255, 0, 255, 0);
				case "blue": return Argb(255, 0, 0, 255);
				case "gray": case "grey": return Argb(255, 0x88, 0x88, 0x88);
				case "lightgray": case "lightgrey": return LightGray;
				case "transparent": return Transparent;
			}
			throw new Java.Lang.IllegalArgumentException("Unknown color");
		}

		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Transparent => new Color(0);
		public static Color LightGray => new Color(unchecked((int)0xFFCCCCCC));
		public override string ToString() => "#" + argb.ToString("X8");
	}

	public enum Format { Opaque = -1, Rgb565 = 4, Transparent = -2, Translucent = -3 }
	public enum ImageFormatType { Nv21 = 17, Jpeg = 256, Yv12 = 842094169, Yuy2 = 20 }
	[Flags] public enum PaintFlags { AntiAlias = 1, FilterBitmap = 2 }
	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

	public class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
		internal SKRect Sk => new SKRect(Left, Top, Right, Bottom);
		public override string ToString() => $"Rect({Left}, {Top} - {Right}, {Bottom})";
	}

	public sealed class Typeface : Java.Lang.Object
	{
		internal readonly SKTypeface sk;
		Typeface(SKTypeface sk) { this.sk = sk; }
		internal static readonly Typeface Default = new Typeface(SKTypeface.Default);

		public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(SKTypeface.FromFamilyName(familyName, Style(style)) ?? SKTypeface.Default);
		public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface(SKTypeface.FromFamilyName((family ?? Default).sk.FamilyName, Style(style)) ?? SKTypeface.Default);
		static SKFontStyle Style(TypefaceStyle s) => s switch
		{
			TypefaceStyle.Bold => SKFontStyle.Bold,
			TypefaceStyle.Italic => SKFontStyle.Italic,
			TypefaceStyle.BoldItalic => SKFontStyle.BoldItalic,
			_ => SKFontStyle.Normal,
		};
	}

	public class Paint : Java.Lang.Object
	{
		public Paint() { }
		/// <summary>
		/// Only AntiAlias is taken from the flags; FilterBitmap is dropped, whereas Android applies
		/// it when drawing bitmaps.
		/// </summary>
		public Paint(PaintFlags flags) { AntiAlias = (flags & PaintFlags.AntiAlias) != 0; }

		public Color Color { get; set; } = Color.Black;
		public bool AntiAlias { get; set; }
		public float StrokeWidth { get; set; }
		public float TextSize { get; set; } = 12f;
		public Typeface Typeface { get; set; } = Typeface.Default;
		internal Style PaintStyle = Style.Fill;

		public Typeface SetTypeface(Typeface typeface) { Typeface = typeface ?? Typeface.Default; return Typeface; }
		public void SetARGB(int a, int r, int g, int b) => Color = Color.Argb(a, r, g, b);
		public void SetStyle(Style style) => PaintStyle = style;

		internal SKFont Font => new SKFont(Typeface.sk, TextSize);

		internal SKPaint Sk => new SKPaint
		{
			Color = Color.Sk,
			IsAntialias = AntiAlias,
			StrokeWidth = StrokeWidth,
			Style = PaintStyle == Style.Stroke ? SKPaintStyle.Stroke : PaintStyle == Style.FillAndStroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
		};

		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			using var font = Font;
			font.MeasureText(text.Substring(start, end - start), out var r);
			bounds.Left = (int)Math.Floor(r.Left); bounds.Top = (int)Math.Floor(r.Top);
			bounds.Right = (int)Math.Ceiling(r.Right); bounds.Bottom = (int)Math.Ceiling(r.Bottom);
		}

		public sealed class Style : Java.Lang.Object
		{
			Style() { }
			public static readonly Style Fill = new Style();
			public static readonly Style Stroke = new Style();
			public static readonly Style FillAndStroke = new Style();
		}
	}

	// A 3x3 affine transform; Post* applies after what is already there, Set* replaces it.
	public class Matrix : Java.Lang.Object
	{
		internal SKMatrix sk = SKMatrix.Identity;
		public void SetRotate(float degrees) => sk = SKMatrix.CreateRotationDegrees(degrees);
		public void SetScale(float sx, float sy) => sk = SKMatrix.CreateScale(sx, sy);
		public bool PostRotate(float degrees) { sk = sk.PostConcat(SKMatrix.CreateRotationDegrees(degrees)); return true; }
		public bool PostScale(float sx, float sy) { sk = sk.PostConcat(SKMatrix.CreateScale(sx, sy)); return true; }
	}

	public class Path : Java.Lang.Object
	{
		internal readonly SKPath sk = new SKPath();
		public void AddCircle(float x, float y, float radius, Direction dir) => sk.AddCircle(x, y, radius, dir == Direction.Ccw ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise);

		public sealed class Direction : Java.Lang.Object
		{
			Direction() { }
			public static readonly Direction Cw = new Direction();
			public static readonly Direction Ccw = new Direction();
		}
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		internal SKBitmap sk;
		Config config;
		internal Bitmap(SKBitmap sk, Config config) { this.sk = sk; this.config = config; }

		/// <summary>
		/// A recycled bitmap throws here; Android only logs a warning and still returns the size.
		/// </summary>
		public int Width => sk?.Width ?? throw Recycled();
		public int Height => sk?.Height ?? throw Recycled();
		public bool IsRecycled => sk == null;
		public Config GetConfig() => config;
		static Java.Lang.IllegalStateException Recycled() => new Java.Lang.IllegalStateException("Can't call on a recycled bitmap");

		public void Recycle() { sk?.Dispose(); sk = null; }
		protected override void Dispose(bool disposing) { if (disposing) Recycle(); }

		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			if (width <= 0 || height <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
			var b = new SKBitmap(new SKImageInfo(width, height, config.ColorType, config == Config.Rgb565 ? SKAlphaType.Opaque : SKAlphaType.Premul));
			b.Erase(config == Config.Rgb565 ? SKColors.Black : SKColors.Transparent);
			return new Bitmap(b, config);
		}

		// A region of the source, transformed by the matrix (rotated, scaled), into a new bitmap.
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			// There is no check that the region lies inside the source; Android throws
			// IllegalArgumentException when x + width or y + height exceeds it.
			var matrix = m?.sk ?? SKMatrix.Identity;
			var bounds = matrix.MapRect(new SKRect(0, 0, width, height));
			int w = Math.Max(1, (int)Math.Round(bounds.Width)), h = Math.Max(1, (int)Math.Round(bounds.Height));
			var result = new SKBitmap(new SKImageInfo(w, h, source.config.ColorType, SKAlphaType.Premul));
			using (var canvas = new SKCanvas(result))
			{
				canvas.Clear(SKColors.Transparent);
				canvas.Translate(-bounds.Left, -bounds.Top);
				canvas.Concat(in matrix);
				using var paint = new SKPaint { IsAntialias = filter };
				using var image = SKImage.FromBitmap(source.sk);
				canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height),
					filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest), paint);
			}
			return new Bitmap(result, source.config);
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new Bitmap(src.sk.Resize(new SKImageInfo(dstWidth, dstHeight, src.sk.ColorType, src.sk.AlphaType),
				filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest)), src.config);

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using var image = SKImage.FromBitmap(sk ?? throw Recycled());
			// Quality outside 0..100 is clamped here, where Android throws
			// IllegalArgumentException.
			using var data = image.Encode(format.sk, Math.Clamp(quality, 0, 100));
			if (data == null) return false;
			data.SaveTo(stream);
			return true;
		}

		public sealed class Config : Java.Lang.Object
		{
			Config(SKColorType ct) { ColorType = ct; }
			internal SKColorType ColorType { get; }
			public static readonly Config Argb8888 = new Config(SKImageInfo.PlatformColorType);
			public static readonly Config Rgb565 = new Config(SKColorType.Rgb565);
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			internal readonly SKEncodedImageFormat sk;
			CompressFormat(SKEncodedImageFormat sk) { this.sk = sk; }
			public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
			public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
			public static readonly CompressFormat Webp = new CompressFormat(SKEncodedImageFormat.Webp);
		}
	}

	// Decodes files, bytes and the app's drawables; honours InJustDecodeBounds and InSampleSize (a power of two, rounded down).
	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
			public string OutMimeType { get; set; }
			public Bitmap.Config InPreferredConfig { get; set; } = Bitmap.Config.Argb8888;
		}

		static Bitmap Decode(Func<Stream> open, Options opts)
		{
			using var stream = open();
			if (stream == null) return null;
			using var codec = SKCodec.Create(stream);
			if (codec == null)
			{
				if (opts != null) { opts.OutWidth = -1; opts.OutHeight = -1; }
				return null;
			}
			if (opts != null)
			{
				opts.OutWidth = codec.Info.Width;
				opts.OutHeight = codec.Info.Height;
				opts.OutMimeType = "image/" + codec.EncodedFormat.ToString().ToLowerInvariant();
				if (opts.InJustDecodeBounds) return null;
			}
			var full = SKBitmap.Decode(codec);
			if (full == null) return null;
			var sample = opts == null || opts.InSampleSize <= 1 ? 1 : 1 << (int)Math.Floor(Math.Log2(opts.InSampleSize));
			if (sample > 1)
			{
				var scaled = full.Resize(new SKImageInfo(Math.Max(1, full.Width / sample), Math.Max(1, full.Height / sample), full.ColorType, full.AlphaType),
					new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
				full.Dispose();
				full = scaled;
			}
			if (opts != null) { opts.OutWidth = full.Width; opts.OutHeight = full.Height; }
			// InPreferredConfig only labels the result, and the pixels keep the decoder's colour
			// type, while Android decodes into that config (for example Rgb565).
			return new Bitmap(full, opts?.InPreferredConfig ?? Bitmap.Config.Argb8888);
		}

		public static Bitmap DecodeFile(string pathName) => DecodeFile(pathName, null);
		public static Bitmap DecodeFile(string pathName, Options opts) => File.Exists(pathName) ? Decode(() => File.OpenRead(pathName), opts) : null;
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts) => Decode(() => new MemoryStream(data, offset, length), opts);
		/// <summary>
		/// The using in Decode disposes the caller's stream; Android's DecodeStream leaves the
		/// stream open.
		/// </summary>
		public static Bitmap DecodeStream(Stream stream) => Decode(() => stream, null);
		public static Bitmap DecodeResource(Resources res, int id) => DecodeResource(res, id, null);
		public static Bitmap DecodeResource(Resources res, int id, Options opts)
		{
			var file = ResourceTable.File(id, ResourceTable.Type(id) ?? "drawable");
			return file == null ? null : DecodeFile(file, opts);
		}
	}

	public class Canvas : Java.Lang.Object
	{
		internal SKCanvas sk;
		Bitmap bitmap;
		public Canvas() { }
		public Canvas(Bitmap bitmap) { SetBitmap(bitmap); }
		internal Canvas(SKCanvas canvas) { sk = canvas; }

		public int Width => bitmap?.Width ?? 0;
		public int Height => bitmap?.Height ?? 0;

		public void SetBitmap(Bitmap bitmap)
		{
			sk?.Dispose();
			this.bitmap = bitmap;
			sk = bitmap == null ? null : new SKCanvas(bitmap.sk);
		}

		SKCanvas C => sk ?? (sk = new SKCanvas(new SKBitmap(1, 1)));

		public int Save() => C.Save();
		public void Restore() => C.Restore();
		public bool ClipPath(Path path) { C.ClipPath(path.sk, SKClipOperation.Intersect, true); return true; }
		public void DrawColor(Color color) => C.DrawColor(color.Sk, SKBlendMode.SrcOver);
		public void DrawCircle(float cx, float cy, float radius, Paint paint) { using var p = paint.Sk; C.DrawCircle(cx, cy, radius, p); }
		public void DrawPath(Path path, Paint paint) { using var p = paint.Sk; C.DrawPath(path.sk, p); }
		public void DrawText(string text, float x, float y, Paint paint) { using var p = paint.Sk; using var f = paint.Font; C.DrawText(text, x, y, f, p); }

		public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
		{
			using var p = paint?.Sk;
			C.DrawBitmap(bitmap.sk, left, top, p);
		}

		public void DrawBitmap(Bitmap bitmap, Matrix matrix, Paint paint)
		{
			using var p = paint?.Sk;
			C.Save();
			var m = matrix?.sk ?? SKMatrix.Identity;
			C.Concat(in m);
			C.DrawBitmap(bitmap.sk, 0, 0, p);
			C.Restore();
		}

		public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
		{
			using var p = paint?.Sk;
			using var image = SKImage.FromBitmap(bitmap.sk);
			C.DrawImage(image, src?.Sk ?? new SKRect(0, 0, bitmap.Width, bitmap.Height), dst.Sk, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), p);
		}

		protected override void Dispose(bool disposing) { if (disposing && bitmap != null) sk?.Dispose(); }
	}

	// A camera or video frame in YUV (NV21: a Y plane, then interleaved V/U at half resolution).
	public sealed class YuvImage : Java.Lang.Object
	{
		readonly byte[] data;
		readonly ImageFormatType format;
		/// <summary>
		/// Strides are ignored, so each row is taken as Width bytes, and the format is not checked,
		/// whereas Android accepts only NV21 and YUY2 and throws IllegalArgumentException for
		/// others.
		/// </summary>
		public YuvImage(byte[] yuv, ImageFormatType format, int width, int height, int[] strides)
		{
			data = yuv; this.format = format; Width = width; Height = height;
		}
		public int Width { get; }
		public int Height { get; }

		public bool CompressToJpeg(Rect rectangle, int quality, Stream stream)
		{
			int w = rectangle.Width(), h = rectangle.Height();
			if (w <= 0 || h <= 0) throw new Java.Lang.IllegalArgumentException("rectangle is not inside the image");
			var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
			// Any format but NV21 is read as a bare luminance plane and comes out grey, where
			// Android also converts YUY2 in colour.
			bool chroma = format == ImageFormatType.Nv21 && data.Length >= Width * Height * 3 / 2;
			var pixels = new SKColor[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int sx = rectangle.Left + x, sy = rectangle.Top + y;
					int Y = data[sy * Width + sx];
					if (!chroma) { pixels[y * w + x] = new SKColor((byte)Y, (byte)Y, (byte)Y); continue; }
					int uv = Width * Height + (sy / 2) * Width + (sx & ~1);
					int V = data[uv] - 128, U = data[uv + 1] - 128;
					byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
					pixels[y * w + x] = new SKColor(Clamp(Y + 1.402 * V), Clamp(Y - 0.344 * U - 0.714 * V), Clamp(Y + 1.772 * U));
				}
			bmp.Pixels = pixels;
			using var image = SKImage.FromBitmap(bmp);
			using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, quality);
			encoded.SaveTo(stream);
			bmp.Dispose();
			return true;
		}
	}

	// A camera preview target; holds the last preview frame the camera drew on it.
	public class SurfaceTexture : Java.Lang.Object
	{
		public SurfaceTexture(int texName) { }
		internal Bitmap Frame { get; set; }
	}

	// A recording of drawing commands (what a WebView reports as its new picture).
	public class Picture : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object { }

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; }
	}

	// A drawable named by the app's resource id.
	public class ResourceDrawable : Drawable
	{
		internal ResourceDrawable(int id) { Id = id; }
		public int Id { get; }
	}
}

namespace Android.Graphics.Drawables.Shapes
{
	// Shapes a ShapeDrawable draws; 001 names the namespace only.
	public abstract class Shape : Java.Lang.Object { }
}

namespace Android.Graphics.Pdf
{
	// Pages drawn on canvases into a real PDF (SkiaSharp's PDF backend).
	public class PdfDocument : Java.Lang.Object
	{
		readonly MemoryStream buffer = new MemoryStream();
		readonly SKDocument document;
		Page current;
		public PdfDocument() { document = SKDocument.CreatePdf(buffer); }

		public Page StartPage(PageInfo pageInfo)
		{
			if (current != null) throw new Java.Lang.IllegalStateException("current page not finished!");
			current = new Page(pageInfo, document.BeginPage(pageInfo.PageWidth, pageInfo.PageHeight));
			return current;
		}

		public void FinishPage(Page page)
		{
			if (page != current) throw new Java.Lang.IllegalStateException("invalid page");
			document.EndPage();
			current = null;
		}

		/// <summary>
		/// There is no check for an unfinished page here; Android throws IllegalStateException when
		/// WriteTo is called with a page still open.
		/// </summary>
		public void WriteTo(Stream output)
		{
			document.Close();
			buffer.Position = 0;
			buffer.CopyTo(output);
		}

		public void Close() => document.Dispose();

		public sealed class Page : Java.Lang.Object
		{
			internal Page(PageInfo info, SKCanvas canvas) { Info = info; Canvas = new Canvas(canvas); }
			public PageInfo Info { get; }
			public Canvas Canvas { get; }
		}

		public sealed class PageInfo : Java.Lang.Object
		{
			PageInfo() { }
			public int PageWidth { get; private set; }
			public int PageHeight { get; private set; }
			public int PageNumber { get; private set; }
			public Rect ContentRect { get; private set; }

			public sealed class Builder : Java.Lang.Object
			{
				readonly PageInfo info = new PageInfo();
				public Builder(int pageWidth, int pageHeight, int pageNumber)
				{
					info.PageWidth = pageWidth; info.PageHeight = pageHeight; info.PageNumber = pageNumber;
					info.ContentRect = new Rect(0, 0, pageWidth, pageHeight);
				}
				public Builder SetContentRect(Rect contentRect) { info.ContentRect = contentRect; return this; }
				public PageInfo Create() => info;
			}
		}
	}
}
