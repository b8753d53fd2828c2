// Stands in for Android.Media: ExifInterface reading and writing the JPEG's own EXIF (APP1) segment, the recorder and retriever of the device's camera video, the media scanner and ringtones.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Graphics;

namespace Android.Media
{
	/// <summary>
	/// Reads and rewrites EXIF only in JPEG files, records video by copying the host's file, and
	/// reads MP4 headers for metadata and thumbnails; Mp4.Read serves both MediaMetadataRetriever
	/// and ThumbnailUtils. Many inputs Android honours are ignored, as noted where it matters.
	/// </summary>
	public enum Orientation { Undefined = 0, Normal = 1, FlipHorizontal = 2, Rotate180 = 3, FlipVertical = 4, Transpose = 5, Rotate90 = 6, Transverse = 7, Rotate270 = 8 }

	// EXIF tags of a JPEG file, as text in Android's forms ("6", "37/1,46/1,25380/1000", "2024:01:31 10:00:00").
	// SaveAttributes writes them back as the file's APP1 segment (IFD0, Exif and GPS IFDs, little-endian TIFF).
	public class ExifInterface : Java.Lang.Object
	{
		public const string TagOrientation = "Orientation";
		public const string TagDatetime = "DateTime";
		public const string TagMake = "Make";
		public const string TagModel = "Model";
		public const string TagImageWidth = "ImageWidth";
		public const string TagImageLength = "ImageLength";
		public const string TagFlash = "Flash";
		public const string TagWhiteBalance = "WhiteBalance";
		public const string TagGpsLatitude = "GPSLatitude";
		public const string TagGpsLatitudeRef = "GPSLatitudeRef";
		public const string TagGpsLongitude = "GPSLongitude";
		public const string TagGpsLongitudeRef = "GPSLongitudeRef";
		public const string TagGpsAltitude = "GPSAltitude";
		public const string TagGpsAltitudeRef = "GPSAltitudeRef";
		public const string TagGpsTimestamp = "GPSTimeStamp";

		enum Ifd { Zero, Exif, Gps }
		const ushort Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5;

		sealed class Tag { public string Name; public Ifd Ifd; public ushort Id; public ushort Type; }

		static readonly Tag[] tags =
		{
			new Tag { Name = TagImageWidth, Ifd = Ifd.Zero, Id = 0x0100, Type = Long },
			new Tag { Name = TagImageLength, Ifd = Ifd.Zero, Id = 0x0101, Type = Long },
			new Tag { Name = "ImageDescription", Ifd = Ifd.Zero, Id = 0x010E, Type = Ascii },
			new Tag { Name = TagMake, Ifd = Ifd.Zero, Id = 0x010F, Type = Ascii },
			new Tag { Name = TagModel, Ifd = Ifd.Zero, Id = 0x0110, Type = Ascii },
			new Tag { Name = TagOrientation, Ifd = Ifd.Zero, Id = 0x0112, Type = Short },
			new Tag { Name = "Software", Ifd = Ifd.Zero, Id = 0x0131, Type = Ascii },
			new Tag { Name = TagDatetime, Ifd = Ifd.Zero, Id = 0x0132, Type = Ascii },
			new Tag { Name = "ExposureTime", Ifd = Ifd.Exif, Id = 0x829A, Type = Rational },
			new Tag { Name = "FNumber", Ifd = Ifd.Exif, Id = 0x829D, Type = Rational },
			new Tag { Name = "DateTimeOriginal", Ifd = Ifd.Exif, Id = 0x9003, Type = Ascii },
			new Tag { Name = "DateTimeDigitized", Ifd = Ifd.Exif, Id = 0x9004, Type = Ascii },
			new Tag { Name = TagFlash, Ifd = Ifd.Exif, Id = 0x9209, Type = Short },
			new Tag { Name = "FocalLength", Ifd = Ifd.Exif, Id = 0x920A, Type = Rational },
			new Tag { Name = "PixelXDimension", Ifd = Ifd.Exif, Id = 0xA002, Type = Long },
			new Tag { Name = "PixelYDimension", Ifd = Ifd.Exif, Id = 0xA003, Type = Long },
			new Tag { Name = TagWhiteBalance, Ifd = Ifd.Exif, Id = 0xA403, Type = Short },
			new Tag { Name = TagGpsLatitudeRef, Ifd = Ifd.Gps, Id = 0x0001, Type = Ascii },
			new Tag { Name = TagGpsLatitude, Ifd = Ifd.Gps, Id = 0x0002, Type = Rational },
			new Tag { Name = TagGpsLongitudeRef, Ifd = Ifd.Gps, Id = 0x0003, Type = Ascii },
			new Tag { Name = TagGpsLongitude, Ifd = Ifd.Gps, Id = 0x0004, Type = Rational },
			new Tag { Name = TagGpsAltitudeRef, Ifd = Ifd.Gps, Id = 0x0005, Type = Byte },
			new Tag { Name = TagGpsAltitude, Ifd = Ifd.Gps, Id = 0x0006, Type = Rational },
			new Tag { Name = TagGpsTimestamp, Ifd = Ifd.Gps, Id = 0x0007, Type = Rational },
			new Tag { Name = "GPSProcessingMethod", Ifd = Ifd.Gps, Id = 0x001B, Type = Ascii },
			new Tag { Name = "GPSDateStamp", Ifd = Ifd.Gps, Id = 0x001D, Type = Ascii },
		};

		readonly string path;
		readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
		readonly bool isJpeg;

		public ExifInterface(string filename)
		{
			path = filename ?? throw new Java.Lang.IllegalArgumentException("filename cannot be null");
			if (!File.Exists(path)) throw new Java.IO.FileNotFoundException(path + ": open failed: ENOENT (No such file or directory)");
			var data = File.ReadAllBytes(path);
			isJpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
			// A file that is not a JPEG gives no attributes here, where Android also reads EXIF
			// from formats such as PNG, WebP and HEIF.
			if (!isJpeg) return;
			foreach (var (marker, start, length) in Segments(data))
			{
				if (marker == 0xE1 && length > 6 && Encoding.ASCII.GetString(data, start, 6) == "Exif\0\0") ReadTiff(data, start + 6, length - 6);
				if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC && length >= 5)
				{
					// The frame's own size stands for missing ImageWidth/ImageLength, as Android reads it.
					attributes.TryAdd(TagImageLength, ((data[start + 1] << 8) | data[start + 2]).ToString());
					attributes.TryAdd(TagImageWidth, ((data[start + 3] << 8) | data[start + 4]).ToString());
				}
			}
		}

		public string GetAttribute(string tag) => attributes.TryGetValue(tag, out var v) ? v : null;

		public int GetAttributeInt(string tag, int defaultValue) =>
			attributes.TryGetValue(tag, out var v) && int.TryParse(v.Split(',')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;

		public void SetAttribute(string tag, string value)
		{
			if (value == null) attributes.Remove(tag);
			else attributes[tag] = value;
		}

		public void SaveAttributes()
		{
			if (!isJpeg) throw new Java.IO.IOException("ExifInterface only supports saving attributes on JPEG formats.");
			var data = File.ReadAllBytes(path);
			var app1 = BuildApp1();
			using var output = new MemoryStream();
			output.WriteByte(0xFF); output.WriteByte(0xD8);
			output.WriteByte(0xFF); output.WriteByte(0xE1);
			output.WriteByte((byte)((app1.Length + 2) >> 8)); output.WriteByte((byte)(app1.Length + 2));
			output.Write(app1);
			int rest = 2;
			foreach (var (marker, start, length) in Segments(data))
			{
				var segStart = start - 4;
				if (marker == 0xE1 && length > 6 && Encoding.ASCII.GetString(data, start, 6) == "Exif\0\0") { rest = start + length; continue; }
				output.Write(data, segStart, length + 4);
				rest = start + length;
				if (marker == 0xDA) break;
			}
			output.Write(data, rest, data.Length - rest);
			File.WriteAllBytes(path, output.ToArray());
		}

		// The JPEG's marker segments up to the image data: (marker, payload start, payload length).
		static IEnumerable<(byte marker, int start, int length)> Segments(byte[] d)
		{
			int p = 2;
			while (p + 4 <= d.Length && d[p] == 0xFF)
			{
				var marker = d[p + 1];
				if (marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
				var len = (d[p + 2] << 8) | d[p + 3];
				if (len < 2 || p + 2 + len > d.Length) yield break;
				yield return (marker, p + 4, len - 2);
				if (marker == 0xDA) yield break;
				p += 2 + len;
			}
		}

		void ReadTiff(byte[] d, int tiff, int length)
		{
			bool le = d[tiff] == 'I';
			int U16(int o) => le ? d[tiff + o] | d[tiff + o + 1] << 8 : d[tiff + o] << 8 | d[tiff + o + 1];
			uint U32(int o) => le ? (uint)(d[tiff + o] | d[tiff + o + 1] << 8 | d[tiff + o + 2] << 16 | d[tiff + o + 3] << 24)
				: (uint)(d[tiff + o] << 24 | d[tiff + o + 1] << 16 | d[tiff + o + 2] << 8 | d[tiff + o + 3]);

			void ReadIfd(int offset, Ifd ifd, int depth)
			{
				if (offset <= 0 || offset + 2 > length || depth > 2) return;
				int n = U16(offset);
				for (int i = 0; i < n; i++)
				{
					int e = offset + 2 + i * 12;
					if (e + 12 > length) return;
					int id = U16(e), type = U16(e + 2);
					int count = (int)U32(e + 4);
					if (ifd == Ifd.Zero && id == 0x8769) { ReadIfd((int)U32(e + 8), Ifd.Exif, depth + 1); continue; }
					if (ifd == Ifd.Zero && id == 0x8825) { ReadIfd((int)U32(e + 8), Ifd.Gps, depth + 1); continue; }
					// Tags outside the table are skipped, so they read as null and SaveAttributes
					// drops them, unlike Android, which knows many more tags.
					var tag = tags.FirstOrDefault(t => t.Ifd == ifd && t.Id == id);
					if (tag == null) continue;
					int size = type switch { 1 => 1, 2 => 1, 3 => 2, 4 => 4, 5 => 8, 7 => 1, 9 => 4, 10 => 8, _ => 0 } * count;
					if (size == 0 && type != 2) continue;
					int v = size <= 4 ? e + 8 : (int)U32(e + 8);
					if (v < 0 || v + size > length) continue;
					string value = type switch
					{
						2 => Encoding.UTF8.GetString(d, tiff + v, count).TrimEnd('\0'),
						1 or 7 => string.Join(",", Enumerable.Range(0, count).Select(k => d[tiff + v + k].ToString())),
						3 => string.Join(",", Enumerable.Range(0, count).Select(k => U16(v + 2 * k).ToString())),
						4 => string.Join(",", Enumerable.Range(0, count).Select(k => U32(v + 4 * k).ToString())),
						9 => string.Join(",", Enumerable.Range(0, count).Select(k => ((int)U32(v + 4 * k)).ToString())),
						5 => string.Join(",", Enumerable.Range(0, count).Select(k => U32(v + 8 * k) + "/" + U32(v + 8 * k + 4))),
						10 => string.Join(",", Enumerable.Range(0, count).Select(k => (int)U32(v + 8 * k) + "/" + (int)U32(v + 8 * k + 4))),
						_ => null,
					};
					if (value != null) attributes[tag.Name] = value;
				}
			}

			if (length < 8) return;
			ReadIfd((int)U32(4), Ifd.Zero, 0);
		}

		byte[] BuildApp1()
		{
			// Each IFD: its entries (sorted by id) and a data area for values over four bytes.
			byte[] Encode(Tag t, string value)
			{
				var parts = value.Split(',').Where(s => s.Length > 0).ToArray();
				switch (t.Type)
				{
					case Ascii: return Encoding.UTF8.GetBytes(value + "\0");
					case Byte: return parts.Select(s => (byte)int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
					case Short: return parts.SelectMany(s => BitConverter.GetBytes((ushort)int.Parse(s, CultureInfo.InvariantCulture))).ToArray();
					case Long: return parts.SelectMany(s => BitConverter.GetBytes(uint.Parse(s, CultureInfo.InvariantCulture))).ToArray();
					default:
						return parts.SelectMany(s =>
						{
							var nd = s.Split('/');
							uint num, den = 1;
							if (nd.Length == 2) { num = uint.Parse(nd[0], CultureInfo.InvariantCulture); den = uint.Parse(nd[1], CultureInfo.InvariantCulture); }
							else
							{
								var dbl = double.Parse(s, CultureInfo.InvariantCulture);
								den = 10000; num = (uint)Math.Round(dbl * den);
							}
							return BitConverter.GetBytes(num).Concat(BitConverter.GetBytes(den));
						}).ToArray();
				}
			}

			int Count(Tag t, byte[] bytes) => t.Type switch { Short => bytes.Length / 2, Long => bytes.Length / 4, Rational => bytes.Length / 8, _ => bytes.Length };

			var entries = new Dictionary<Ifd, List<(ushort id, ushort type, int count, byte[] bytes)>>
			{
				[Ifd.Zero] = new(), [Ifd.Exif] = new(), [Ifd.Gps] = new(),
			};
			foreach (var t in tags)
			{
				if (!attributes.TryGetValue(t.Name, out var v)) continue;
				byte[] bytes;
				try { bytes = Encode(t, v); } catch (FormatException) { continue; } catch (OverflowException) { continue; }
				if (bytes.Length == 0) continue;
				// Orientation is a short; a large width or height needs a long.
				entries[t.Ifd].Add((t.Id, t.Type, Count(t, bytes), bytes));
			}
			if (entries[Ifd.Exif].Count > 0) entries[Ifd.Zero].Add((0x8769, Long, 1, new byte[4]));
			if (entries[Ifd.Gps].Count > 0) entries[Ifd.Zero].Add((0x8825, Long, 1, new byte[4]));

			int IfdSize(List<(ushort id, ushort type, int count, byte[] bytes)> l) => 2 + 12 * l.Count + 4 + l.Sum(e => e.bytes.Length > 4 ? e.bytes.Length + (e.bytes.Length & 1) : 0);

			int zeroAt = 8, exifAt = zeroAt + IfdSize(entries[Ifd.Zero]), gpsAt = exifAt + (entries[Ifd.Exif].Count > 0 ? IfdSize(entries[Ifd.Exif]) : 0);
			var tiff = new MemoryStream();
			var w = new BinaryWriter(tiff);
			w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write((uint)8);

			void WriteIfd(Ifd ifd, int at)
			{
				var list = entries[ifd].OrderBy(e => e.id).ToList();
				int data = at + 2 + 12 * list.Count + 4;
				var extra = new MemoryStream();
				w.Write((ushort)list.Count);
				foreach (var e in list)
				{
					w.Write(e.id); w.Write(e.type); w.Write((uint)e.count);
					if (e.id == 0x8769) w.Write((uint)exifAt);
					else if (e.id == 0x8825) w.Write((uint)gpsAt);
					else if (e.bytes.Length <= 4) { w.Write(e.bytes); for (int i = e.bytes.Length; i < 4; i++) w.Write((byte)0); }
					else
					{
						w.Write((uint)(data + extra.Length));
						extra.Write(e.bytes);
						if ((e.bytes.Length & 1) == 1) extra.WriteByte(0);
					}
				}
				w.Write((uint)0);
				w.Write(extra.ToArray());
			}

			WriteIfd(Ifd.Zero, zeroAt);
			if (entries[Ifd.Exif].Count > 0) WriteIfd(Ifd.Exif, exifAt);
			if (entries[Ifd.Gps].Count > 0) WriteIfd(Ifd.Gps, gpsAt);
			w.Flush();
			return Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray()).ToArray();
		}
	}

	public enum VideoSource { Default = 0, Camera = 1 }
	public enum AudioSource { Default = 0, Mic = 1, Camcorder = 5 }
	public enum OutputFormat { Default = 0, ThreeGpp = 1, Mpeg4 = 2 }
	public enum VideoEncoder { Default = 0, H263 = 1, H264 = 2 }
	public enum AudioEncoder { Default = 0, AmrNb = 1, Aac = 3 }
	public enum CamcorderQuality { Low = 0, High = 1 }
	public enum MetadataKey { Duration = 9, VideoWidth = 18, VideoHeight = 19, VideoRotation = 24 }
	public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4 }

	public sealed class CamcorderProfile : Java.Lang.Object
	{
		CamcorderProfile(CamcorderQuality q) { Quality = q; }
		public CamcorderQuality Quality { get; }
		public static CamcorderProfile Get(CamcorderQuality quality) => new CamcorderProfile(quality);
	}

	// Records the camera's video: what the camera sees is the host's video file (Host.CameraVideo), written to the output at Stop.
	public class MediaRecorder : Java.Lang.Object
	{
		string output;
		bool prepared, started;
		DateTime startedAt;

		/// <summary>
		/// These setters ignore their arguments in this stub: the output is the host's video file
		/// as it is, whatever source, encoder, size, orientation hint or maximum duration is set,
		/// where Android records with them.
		/// </summary>
		public void SetCamera(Android.Hardware.Camera c) { }
		public void SetVideoSource(VideoSource source) { }
		public void SetAudioSource(AudioSource source) { }
		public void SetProfile(CamcorderProfile profile) { }
		public void SetOutputFormat(OutputFormat format) { }
		public void SetVideoEncoder(VideoEncoder encoder) { }
		public void SetAudioEncoder(AudioEncoder encoder) { }
		public void SetOrientationHint(int degrees) { }
		public void SetVideoEncodingBitRate(int bitRate) { }
		public void SetMaxDuration(int maxDurationMs) { }
		public void SetVideoSize(int width, int height) { }
		public void SetOutputFile(string path) => output = path;

		public void Prepare()
		{
			if (output == null) throw new Java.Lang.IllegalStateException("No output file specified");
			prepared = true;
		}

		public void Start()
		{
			if (!prepared) throw new Java.Lang.IllegalStateException("start called in an invalid state");
			started = true;
			startedAt = DateTime.UtcNow;
		}

		public void Stop()
		{
			if (!started) throw new Java.Lang.IllegalStateException("stop called in an invalid state");
			started = false;
			var source = Host.CameraVideo;
			if (source == null || !File.Exists(source)) throw new Java.Lang.RuntimeException("stop failed.");
			File.Copy(source, output, true);
			Host.Record("camera recorded " + source + " -> " + output);
		}

		/// <summary>
		/// The output path is kept here, so Prepare after Reset succeeds without a new
		/// SetOutputFile; Android's Reset clears it and Prepare then throws.
		/// </summary>
		public void Reset() { prepared = started = false; }
		public void Release() { prepared = started = false; }
	}

	// Reads an MP4's rotation (its video track's matrix), width, height and duration.
	public class MediaMetadataRetriever : Java.Lang.Object
	{
		string path;
		public void SetDataSource(string path)
		{
			if (!File.Exists(path)) throw new Java.Lang.IllegalArgumentException("setDataSource failed: " + path);
			this.path = path;
		}

		public string ExtractMetadata(MetadataKey keyCode)
		{
			var info = Mp4.Read(path);
			// Only these four keys give a value here; Android answers many more keys, such as the
			// MIME type or bit rate.
			return keyCode switch
			{
				MetadataKey.VideoRotation => info.rotation.ToString(),
				MetadataKey.VideoWidth => info.width.ToString(),
				MetadataKey.VideoHeight => info.height.ToString(),
				MetadataKey.Duration => info.durationMs.ToString(),
				_ => null,
			};
		}

		public void Release() { }
	}

	static class Mp4
	{
		internal static (int rotation, int width, int height, long durationMs) Read(string path)
		{
			int rotation = 0, width = 0, height = 0;
			long duration = 0;
			var d = File.ReadAllBytes(path);
			uint U32(int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
			void Walk(int start, int end)
			{
				int p = start;
				while (p + 8 <= end)
				{
					long size = U32(p);
					var type = Encoding.ASCII.GetString(d, p + 4, 4);
					int header = 8;
					if (size == 1 && p + 16 <= end) { size = (long)((ulong)U32(p + 8) << 32 | U32(p + 12)); header = 16; }
					if (size == 0) size = end - p;
					if (size < header || p + size > end) return;
					int body = p + header;
					if (type == "moov" || type == "trak") Walk(body, (int)(p + size));
					else if (type == "mvhd" && body + 20 <= end)
					{
						bool v1 = d[body] == 1;
						long scale = v1 ? U32(body + 20) : U32(body + 12);
						long dur = v1 ? (long)((ulong)U32(body + 24) << 32 | U32(body + 28)) : U32(body + 16);
						if (scale > 0) duration = dur * 1000 / scale;
					}
					else if (type == "tkhd")
					{
						bool v1 = d[body] == 1;
						int m = body + (v1 ? 52 : 40);
						if (m + 44 <= end)
						{
							int a = (int)U32(m), b = (int)U32(m + 4);
							int w = (int)(U32(m + 36) >> 16), h = (int)(U32(m + 40) >> 16);
							if (w > 0 && h > 0)
							{
								width = w; height = h;
								rotation = a == 0 && b == 0x10000 ? 90 : a == -0x10000 && b == 0 ? 180 : a == 0 && b == -0x10000 ? 270 : 0;
							}
						}
					}
					p += (int)size;
				}
			}
			Walk(0, d.Length);
			return (rotation, width, height, duration);
		}
	}

	public static class ThumbnailUtils
	{
		// A frame for the video: no decoder here, so a grey picture of the video's size (from its header) with a play mark.
		public static Bitmap CreateVideoThumbnail(string filePath, Android.Provider.ThumbnailKind kind)
		{
			if (filePath == null || !File.Exists(filePath)) return null;
			var (_, w, h, _) = Mp4.Read(filePath);
			if (w <= 0 || h <= 0) { w = 512; h = 384; }
			var scale = kind == Android.Provider.ThumbnailKind.MicroKind ? 96f / Math.Max(w, h) : 512f / Math.Max(w, h);
			w = Math.Max(1, (int)(w * scale)); h = Math.Max(1, (int)(h * scale));
			var bmp = Bitmap.CreateBitmap(w, h, Bitmap.Config.Argb8888);
			var canvas = new Canvas(bmp);
			canvas.DrawColor(Color.Argb(255, 96, 96, 96));
			var path = new Android.Graphics.Path();
			var r = Math.Min(w, h) / 6f;
			path.AddCircle(w / 2f, h / 2f, r, Android.Graphics.Path.Direction.Cw);
			canvas.DrawPath(path, new Paint { Color = Color.White, AntiAlias = true });
			return bmp;
		}
	}

	// Adds the files to the media store and reports each one's uri.
	public class MediaScannerConnection : Java.Lang.Object
	{
		public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
		{
			// The mimeTypes argument is ignored here; the type is guessed from each file name
			// instead, where Android uses the given types.
			foreach (var p in paths ?? Array.Empty<string>())
			{
				var path = p;
				Android.OS.Looper.MainLooper.Post(() =>
				{
					Android.Net.Uri uri = null;
					if (File.Exists(path))
						uri = ContentResolver.AddMedia(path, (Java.Net.URLConnection.GuessContentTypeFromName(path) ?? "").StartsWith("video"));
					callback?.OnScanCompleted(path, uri);
				}, 0);
			}
		}

		public interface IOnScanCompletedListener : Android.Runtime.IJavaObject
		{
			void OnScanCompleted(string path, Android.Net.Uri uri);
		}
	}

	public static class RingtoneManager
	{
		/// <summary>
		/// Any type but notification and alarm gives the ringtone uri here; Android gives null for
		/// an unknown type.
		/// </summary>
		public static Android.Net.Uri GetDefaultUri(RingtoneType type) =>
			Android.Net.Uri.Parse("content://settings/system/" + (type == RingtoneType.Notification ? "notification_sound" : type == RingtoneType.Alarm ? "alarm_alert" : "ringtone"));
	}
}
