/*
 * Resizes, rotates and re-encodes JPEG files on Android, carries selected EXIF tags over to the
 * output, and starts the camera, gallery, panorama, multi-capture and full-size viewer activities.
 * Both AutoScale overloads read EXIF through ResolveExif. They then choose between a plain byte
 * copy (Copy) and a decode-transform-encode pass (Save or SaveByScale), and finally write tags
 * with CopyExifToNew, resetting the orientation tag when the pixels were already turned. The
 * sample-size helpers keep the decoder from loading the full-resolution bitmap when a smaller one
 * will do. The capture methods share state with MainActivity through its static fields (context,
 * callbacks, pending question id and image path), setting them before starting an activity for
 * result. Most failures are reported through TrackingHelper and come back as an empty string
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.Content;
using talraRel.Android.MultiImage;
using Java.IO;
using Environment = Android.OS.Environment;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.ImageHelper_Android))]
namespace talraRel.Android
{
	/// <summary>
	/// The assembly attribute above registers this class with Xamarin.Forms as the dependency for
	/// IImageHelper. It keeps no instance state; anything shared lives in static fields of
	/// MainActivity and FullSizeImageViewActivity.
	/// </summary>
	public class ImageHelper_Android : IImageHelper
	{
		/// <summary>
		/// Android has a limit on bitmap size; the OpenGL render size is the max size an app can process. This will incur reduced quality, yet prevent memory crash.
		/// </summary>
		private const int ImageSizeLimit = 2048;

		/// <summary>
		/// Bounds-based scaling. Returns the output path, or an empty string when the source path
		/// is empty or writing fails. A non-positive maxWidth or maxHeight means no resizing: an
		/// upright image is copied byte for byte, while a rotated one is decoded with both limits
		/// set to ImageSizeLimit, so the rotation runs on a bounded bitmap. Example: a 4000x3000
		/// photo with orientation Rotate90 and no limits decodes at sample 2 to 2000x1500, is
		/// turned to 1500x2000, and those numbers go into its EXIF.
		/// </summary>
		public string AutoScale(string currentPath, float quality = 1f, float maxWidth = 0f, float maxHeight = 0f,
			string newPath = "", bool forceExif = false, bool isThumbnail = false)
		{
			if (string.IsNullOrEmpty(currentPath))
			{
				TrackingHelper.TrackHandledException(new ImageHelperException("Provided path was empty."));
				return string.Empty;
			}

			// oldExif is null for non-JPEG paths or unreadable files; the orientation then
			// defaults to Normal, so the image is handled as upright.
			var oldExif = ResolveExif(currentPath, forceExif, isThumbnail: isThumbnail);
			var rotation = oldExif?.GetAttributeInt(ExifInterface.TagOrientation, (int) global::Android.Media.Orientation.Normal) ?? (int) global::Android.Media.Orientation.Normal;
			// Undefined (no tag) counts as upright. Mirrored orientations count as rotated, but
			// GetRotation maps them to 0 degrees, so such images are re-encoded by Save without a
			// pixel rotation and keep their orientation tag.
			bool rotated = rotation != (int) global::Android.Media.Orientation.Normal && rotation != (int) global::Android.Media.Orientation.Undefined;

			if (maxWidth <= 0 || maxHeight <= 0)
			{
				if (!rotated)
				{
					// The byte copy keeps the original encoding and tags. CopyExifToNew then
					// writes the values ResolveExif may have filled in, along with the source's
					// own dimension tags, since no size is passed.
					var result = Copy(currentPath, newPath);
					if (!string.IsNullOrEmpty(result) && oldExif != null)
					{
						var target = GetExif(result);
						if (target != null)
						{
							CopyExifToNew(oldExif, target, result);
						}
					}
					return result;
				}
				maxWidth = maxHeight = ImageSizeLimit;
			}
			// Here the sample size alone decides the output size, because Save does not scale any
			// further. The result is the source divided by a power of two.
			var options = new BitmapFactory.Options
			{
				InSampleSize = CalculateInSampleSize(currentPath, maxWidth, maxHeight)
			};

			int savedWidth = 0, savedHeight = 0;
			bool appliedRotation = false;
			// GetRotation turns the EXIF orientation into degrees. Save reports the final pixel
			// size and whether the rotation actually happened.
			var result2 = Save(currentPath, newPath, options, quality, GetRotation(rotation), 
				out savedWidth, out savedHeight, out appliedRotation);

			if (!string.IsNullOrEmpty(result2) && oldExif != null)
			{
				// The orientation is reset to Normal only when the pixels were turned; otherwise
				// viewers would apply the rotation a second time. If the rotation failed, the old
				// tag stays, so the image still displays upright.
				if (appliedRotation)
				{
					oldExif.SetAttribute(ExifInterface.TagOrientation, ((int) global::Android.Media.Orientation.Normal).ToString());
				}
				var newExif = GetExif(result2);
				if (newExif != null)
				{
					CopyExifToNew(oldExif, newExif, result2, savedWidth, savedHeight);
				}
			}
			return result2;
		}

		/// <summary>
		/// Factor-based scaling. The long side of the output becomes ImageSizeLimit times
		/// scaleFactor, but never more than the source's own long side, and the short side keeps
		/// the aspect ratio. A factor outside the open range (0, 1) means no resizing, so an
		/// upright image is copied as is.
		/// </summary>
		public string AutoScale(string currentPath, float quality = 1f, float scaleFactor = 0f,
			string newPath = "", bool forceExif = false, bool isThumbnail = false)
		{
			if (string.IsNullOrEmpty(currentPath))
			{
				TrackingHelper.TrackHandledException(new ImageHelperException("Provided path was empty."));
				return string.Empty;
			}

			var oldExif = ResolveExif(currentPath, forceExif, isThumbnail: isThumbnail);
			var rotation = oldExif?.GetAttributeInt(ExifInterface.TagOrientation, (int) global::Android.Media.Orientation.Normal) ?? (int) global::Android.Media.Orientation.Normal;
			bool rotated = rotation != (int) global::Android.Media.Orientation.Normal && rotation != (int) global::Android.Media.Orientation.Undefined;

			int targetWidth = ImageSizeLimit;
			int targetHeight = ImageSizeLimit;

			// Rotated images fall through even without a usable factor, so that their pixels still
			// get turned.
			if (scaleFactor >= 1f || scaleFactor <= 0f)
			{
				if (!rotated)
				{
					var result = Copy(currentPath, newPath);
					if (!string.IsNullOrEmpty(result) && oldExif != null)
					{
						var target = GetExif(result);
						if (target != null)
						{
							CopyExifToNew(oldExif, target, result);
						}
					}
					return result;
				}
			}

			// get dimensions of source; sample size needs to be a power of 2 but we need to scale to a non-power of 2 size later
			var getSizeOptions = new BitmapFactory.Options { InJustDecodeBounds = true };
			// InJustDecodeBounds makes DecodeFile read only the header: it returns no bitmap but
			// fills OutWidth and OutHeight.
			using (var bm = BitmapFactory.DecodeFile(currentPath, getSizeOptions))
			{ }

			// get target size
			if (getSizeOptions.OutWidth > getSizeOptions.OutHeight)
			{
				targetWidth = System.Math.Min((int)(ImageSizeLimit * scaleFactor), getSizeOptions.OutWidth);
				targetHeight = (int)((float)targetWidth / getSizeOptions.OutWidth * getSizeOptions.OutHeight);
			}
			else
			{
				targetHeight = System.Math.Min((int)(ImageSizeLimit * scaleFactor), getSizeOptions.OutHeight);
				targetWidth = (int)((float)targetHeight / getSizeOptions.OutHeight * getSizeOptions.OutWidth);
			}

			// When the cap is not below the source size, Min keeps the source's side, so an
			// upright image is copied instead of re-encoded. Example: factor 0.5 on an 800x600
			// source gives min(1024, 800) = 800, which equals OutWidth.
			if (targetWidth == getSizeOptions.OutWidth || targetHeight == getSizeOptions.OutHeight)
			{
				if (!rotated)
				{
					var result = Copy(currentPath, newPath);
					if (!string.IsNullOrEmpty(result) && oldExif != null)
					{
						var target = GetExif(result);
						if (target != null)
						{
							CopyExifToNew(oldExif, target, result);
						}
					}
					return result;
				}
			}

			// This sample size keeps the decoded bitmap at or above the target, and SaveByScale
			// then scales down to the exact size. For 4000x3000 to 1024x768 the sample is 2, so
			// 2000x1500 is decoded and scaled by 0.512.
			var options = new BitmapFactory.Options
			{
				InSampleSize = CalculateInSampleSizeForScale(getSizeOptions, targetWidth, targetHeight)
			};

			bool appliedRotation = false;
			// The sizes go by ref. SaveByScale sets both to 0 when the rotate-and-scale step
			// fails, and CopyExifToNew then falls back to the source's dimension tags.
			var result2 = SaveByScale(currentPath, newPath, options, quality, GetRotation(rotation),
				ref targetWidth, ref targetHeight,
				out appliedRotation);

			if (!string.IsNullOrEmpty(result2) && oldExif != null)
			{
				if (appliedRotation)
				{
					oldExif.SetAttribute(ExifInterface.TagOrientation, ((int) global::Android.Media.Orientation.Normal).ToString());
				}
				var newExif = GetExif(result2);
				if (newExif != null)
				{
					CopyExifToNew(oldExif, newExif, result2, targetWidth, targetHeight);
				}
			}
			return result2;
		}

		/// <summary>
		/// Opens EXIF for an output file. Unlike ResolveExif it has no extension check and adds
		/// nothing. On failure it logs the path and returns null, and callers then skip copying
		/// tags.
		/// </summary>
		ExifInterface GetExif(string path)
		{
			ExifInterface exif = null;
			try
			{
				exif = new ExifInterface(path);
			}
			catch (System.Exception ex)
			{
				var e = new ImageHelperException("Resolving exif failed (Does file exist?)", ex);
				TrackingHelper.TrackHandledException(e,
					new Dictionary<string, string> {{"path", path}});
			}
			return exif;
		}

		/// <summary>
		/// Returns null unless the path passes Utilities.IsValid and contains .jpg or .jpeg
		/// anywhere, in any letter case. The returned object is changed only in memory: nothing is
		/// saved to the source file here, and the changes reach an output only through
		/// CopyExifToNew.
		/// </summary>
		public ExifInterface ResolveExif(string path, bool forceExif, bool isMultiCapture = false, bool isThumbnail = false, bool isBarcode = false)
		{
			if (!Utilities.IsValid(path) || (!path.ToLowerInvariant().Contains(".jpeg") && !path.ToLowerInvariant().Contains(".jpg")))
			{
				return null;
			}


			ExifInterface exif = null;
			Exception exception = null;
			try
			{
				exif = new ExifInterface(path);
			}
			catch (Exception ex)
			{
				exception = ex;
			}

			// A null here means the constructor threw. The failure is logged together with the
			// forceExif flag, and null is returned.
			if (exif == null)
			{
				var e = new ImageHelperException("Exif failed.", exception);
				TrackingHelper.TrackHandledException(e,
					new Dictionary<string, string> {{"path", path}, {"from_camera", forceExif.ToString()}});
			}
			else
			{
				// forceExif only fills gaps: geo when the latitude is missing or parses to 0, and
				// date and model when they are absent. Existing values are left as they are.
				if (forceExif)
				{
					double rawLatitude = 0d;
					double.TryParse(exif.GetAttribute(ExifInterface.TagGpsLatitude), out rawLatitude);
					if (exif.GetAttribute(ExifInterface.TagGpsLatitude) == null || rawLatitude == 0d)
					{
						ExifUtils.AttachGeo(exif);
					}

					if (exif.GetAttribute(ExifInterface.TagDatetime) == null)
					{
						ExifUtils.AttachDateTime(exif);
					}

					if (exif.GetAttribute(ExifInterface.TagModel) == null)
					{
						ExifUtils.AttachModel(exif);
					}
				}

			    // Every readable file gets this marker passed to ExifUtils.AttachMake.
			    // Multi-capture takes precedence over barcode, which takes precedence over the
			    // library flag, and thumbnails get a suffix. Example: forceExif true with
			    // isThumbnail gives "From Library: False (min)".
			    string build = "";

                if (isMultiCapture)
                {
                    build += "From Library: false (multi)";
                }
                else if (isBarcode)
                {
                    build += " (barcode)";
                }
                else
                {
                    build += $"From Library: {!forceExif}";
                }

                if (isThumbnail)
			    {
			        build += " (min)";    
			    }

			    ExifUtils.AttachMake(exif, build);
            }

			return exif;
		}

		/// <summary>
		/// Streams the file through the ContentResolver in 1 KB chunks. The source is opened by a
		/// plain file Uri, because GetUri is called without the provider flags. Returns toPath on
		/// success and an empty string when there is no resolver or any step throws; the nested
		/// using blocks dispose every stream and Java object.
		/// </summary>
		string Copy(string fromPath, string toPath)
		{
			var cr = MainActivity.CONTEXT?.ContentResolver;
			if (cr != null)
			{
				try
				{
					using (var tempFile = new Java.IO.File(fromPath))
					{
						using (var tempUri = GetUri(MainActivity.CONTEXT, tempFile))
						{
							using (Stream inp = cr.OpenInputStream(tempUri))
							{
								using (var tempNewFile = new Java.IO.File(toPath))
								{
									using (var outp = new FileOutputStream(tempNewFile))
									{
										var buf = new byte[1024];
										int len;
										// Read returns 0 at end of stream, which ends the loop,
										// and only len bytes of the last chunk are written.
										while ((len = inp.Read(buf, 0, 1024)) > 0)
										{
											outp.Write(buf, 0, len);
										}
									}
								}
							}
						}
					}
					return toPath;
				}
				catch (Exception ex)
				{
					TrackingHelper.TrackHandledException(ex, new Dictionary<string, string> {{"path", fromPath}});
					return string.Empty;
				}
			}
			var caughtException = new ImageHelperException("Couldn't acquire content resolver");
			TrackingHelper.TrackHandledException(caughtException, new Dictionary<string, string> {{"path", fromPath}});
			return string.Empty;
		}

		/// <summary>
		/// Decodes with the given sample size, then rotates and scales in one matrix pass, so there
		/// is a single CreateBitmap call, and writes a JPEG. targetSaveWidth drives the scale, and
		/// the height follows because the factor is uniform.
		/// </summary>
		string SaveByScale(string fromPath, string toPath, BitmapFactory.Options options, float quality, 
			int rotationDegrees, ref int targetSaveWidth, ref int targetSaveHeight, out bool appliedRotation)
		{
			Bitmap bitmap = null;
			appliedRotation = false;
			try
			{
				bitmap = BitmapFactory.DecodeFile(fromPath, options);
			}
			catch (Exception ex)
			{
				TrackingHelper.TrackHandledException(ex,
					new Dictionary<string, string>
					{
						{"path", fromPath},{"sample", options.InSampleSize.ToString()},
						{"quality", quality.ToString()}
					});
				
				// A decode failure returns before any file is opened, so nothing is written.
				targetSaveWidth = targetSaveHeight = 0;
				return string.Empty;
			}
			
			if (bitmap == null)
			{
				var exc = new ImageHelperException("Couldn't decode bitmap");
				TrackingHelper.TrackHandledException(exc,
					new Dictionary<string, string>
					{
						{"path", fromPath},
						{"sample", options.InSampleSize.ToString()},
						{"quality", quality.ToString()}
					});
				
				targetSaveWidth = targetSaveHeight = 0;
				return string.Empty;
			}

			// resize bitmap
			// Note: do not shortcut after OutOfMemoryError
			Bitmap targetBitmap = null;
			Matrix matrix = new Matrix();
			// The factor compares the wanted width with the decoded, already sampled width, so the
			// sample size is accounted for: 1024 / 2000 = 0.512.
			var scaleFactor = (float) targetSaveWidth / bitmap.Width;
			if (rotationDegrees != 0)
			{
				// do rotation as a result (copied from ImageUtils.PickImageFromGallery)
				matrix.PostRotate(rotationDegrees);
			}

			// The scale is applied after the rotation; with a uniform factor the order does not
			// change the size of the result.
			matrix.PostScale(scaleFactor, scaleFactor);
			try
			{
				targetBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
			}
			catch (Exception ex)
			{
				TrackingHelper.TrackHandledException(ex,
					new Dictionary<string, string>
					{
						{"method", "rotate bitmap"}, {"rotation", rotationDegrees.ToString()},
						{"width",targetSaveWidth.ToString()},{"height", targetSaveHeight.ToString()},
						{"path", fromPath},
						{"sample", options.InSampleSize.ToString()},
						{"quality", quality.ToString()}
					});

				// On failure the decoded, unscaled bitmap is saved instead, and the zeroed sizes
				// make the caller keep the source's dimension tags.
				targetSaveWidth = targetSaveHeight = 0;
			}

			if (targetBitmap != null)
			{
				if (rotationDegrees != 0)
				{
					appliedRotation = true;
				}
				// CreateBitmap can return the source object itself, so the source is recycled only
				// when a new bitmap was actually made.
				if (bitmap != targetBitmap)
				{
					bitmap.Recycle();
				}
				bitmap = targetBitmap;
			}

			// save resized bitmap
			using (var stream = new FileStream(toPath, FileMode.OpenOrCreate))
			{
				// Quality 0..1 maps to JPEG quality 0..100; for example, 0.85 becomes 85.
				bitmap.Compress(Bitmap.CompressFormat.Jpeg, Convert.ToInt32(quality * 100), stream);
				stream.Flush();
			}
			bitmap.Recycle();
			// return new path
			return toPath;
		}


		/// <summary>
		/// Works like SaveByScale but without scaling: the decoded sample is only rotated when
		/// needed. savedWidth and savedHeight report the bitmap as written, after rotation, or 0
		/// when decoding failed.
		/// </summary>
		string Save(string fromPath, string toPath, BitmapFactory.Options options, float quality, int rotationDegrees,
			out int savedWidth, out int savedHeight, out bool appliedRotation)
		{
			Bitmap bitmap = null;
            appliedRotation = false;
			try
			{
				bitmap = BitmapFactory.DecodeFile(fromPath, options);
			}
			catch (Exception ex)
			{
				TrackingHelper.TrackHandledException(ex,
					new Dictionary<string, string>
					{
						{"path", fromPath},
						{"sample", options.InSampleSize.ToString()},
						{"quality", quality.ToString()}
					});

				savedWidth = savedHeight = 0;
				return string.Empty;
			}

			if (bitmap == null)
			{
				var exception = new ImageHelperException("Couldn't decode bitmap");
				TrackingHelper.TrackHandledException(exception,
					new Dictionary<string, string>
					{
						{"path", fromPath},
						{"sample", options.InSampleSize.ToString()},
						{"quality", quality.ToString()}
					});

				savedWidth = savedHeight = 0;
				return string.Empty;
			}

			if (rotationDegrees != 0)
			{
				// do rotation as a result (copied from ImageUtils.PickImageFromGallery)
				Bitmap outBitmap = null;
				Matrix matrix = new Matrix();
				matrix.PostRotate(rotationDegrees);
				try
				{
					outBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
				}
				catch (Exception ex)
				{
					TrackingHelper.TrackHandledException(ex,
						new Dictionary<string, string>
						{
							{"method", "rotate bitmap"}, {"rotation", rotationDegrees.ToString()},
							{"width", bitmap.Width.ToString()}, {"height", bitmap.Height.ToString()},
							{"path", fromPath},
							{"sample", options.InSampleSize.ToString()},
							{"quality", quality.ToString()}
						});
				}

				if (outBitmap != null)
				{
					// no exception
					appliedRotation = true;

					if (bitmap != outBitmap)
					{
						bitmap.Recycle();
					}

					bitmap = outBitmap;
				}
			}

			// These are read after the rotation, so a 90 or 270 degree turn swaps them compared
			// with the decoded sample.
			savedWidth = bitmap.Width;
			savedHeight = bitmap.Height;

			try
			{
				// A compress failure is caught here, unlike in SaveByScale; the bitmap is recycled
				// and an empty string returned.
				using (var stream = new FileStream(toPath, FileMode.OpenOrCreate))
				{
					bitmap.Compress(Bitmap.CompressFormat.Jpeg, Convert.ToInt32(quality * 100), stream);
					stream.Flush();
				}
			}
			catch (Exception ex)
			{
				TrackingHelper.TrackHandledException(ex,
					new Dictionary<string, string>
					{
						{"method", "compress bitmap"},
						{"path", fromPath},
						{"topath", toPath}
					});
				bitmap.Recycle();
				return string.Empty;
			}

			// recycle bitmap
			bitmap.Recycle();

			// return new path
			return toPath;
		}

		/// <summary>
		/// Single-pass variant of AutoScale. It reads EXIF directly, fills missing tags the same
		/// way ResolveExif does, decodes with a sample size, builds a rotate-and-scale bitmap,
		/// writes a JPEG and copies the tags. Any exception is logged and gives an empty string.
		/// </summary>
		public string AutoScale_old(string path, float quality = 1f, float maxWidth = 0f, float maxHeight = 0f,
			string newpath = "", bool forceExif = false)
		{
		    try
		    {
		        if (string.IsNullOrEmpty(path))
		        {
		            TrackingHelper.TrackHandledException(new System.Exception("Provided AutoScale path was empty."));
		            return string.Empty;
		        }
                var exif = new ExifInterface(path);
		        var rotation = GetRotation(exif);
		        if (exif == null)
		        {
		            TrackingHelper.TrackHandledException(new System.Exception("AutoScale exif failed."));
		        }
		        else
		        {
		            if (forceExif)
		            {
		                double rawLatitude = 0d;
		                double.TryParse(exif.GetAttribute(ExifInterface.TagGpsLatitude), out rawLatitude);
		                if (exif.GetAttribute(ExifInterface.TagGpsLatitude) == null || rawLatitude == 0d)
		                {
		                    ExifUtils.AttachGeo(exif);
		                }

		                if (exif.GetAttribute(ExifInterface.TagDatetime) == null)
		                {
		                    ExifUtils.AttachDateTime(exif);
		                }

		                if (exif.GetAttribute(ExifInterface.TagModel) == null)
		                {
		                    ExifUtils.AttachModel(exif);
		                }
		            }

		            ExifUtils.AttachMake(exif, $"From Library: {!forceExif}");
		        }

		        // get bitmap dimension without assigning to memory
		        var bmOptions = new BitmapFactory.Options {InJustDecodeBounds = true};
		        using (var bm = BitmapFactory.DecodeFile(path, bmOptions))
		        {
		        } // bm is null

		        if (maxWidth <= 0 || maxHeight <= 0)
		        {
		            // Without limits the file is decoded at full resolution.
		            bmOptions.InSampleSize = 1;
		        }
		        else
		        {
		            bmOptions.InSampleSize = CalculateInSampleSize(bmOptions, maxWidth, maxHeight);
		        }
		        bmOptions.InJustDecodeBounds = false;
		        // actually decode and assign to drawable with sample size set
		        var outBit = BitmapFactory.DecodeFile(path, bmOptions);
		        if (outBit == null)
		        {
		            TrackingHelper.TrackHandledException(new System.Exception("Couldn't decode resized bitmap"),
		                new Dictionary<string, string> {{"path", path}, {"sample_size", bmOptions.InSampleSize.ToString()}});
		        }

		        // resize image
		        var width = outBit.Width;
		        var height = outBit.Height;
		        var matrix = new Matrix();
		        matrix.PostRotate(rotation);

		        float scale = 1;
		        if (maxWidth > 0 && maxHeight > 0)
		        {
		            // The scale is the smaller of the two fit ratios and never above 1, so images
		            // are never enlarged. Example: limits of 1000x1000 on a decoded 2000x1500
		            // bitmap give min(0.5, 0.67, 1) = 0.5.
		            scale = System.Math.Min(System.Math.Min(maxWidth/width, maxHeight/height), 1);
		        }
		        matrix.PostScale(scale, scale);

		        var outRot = Bitmap.CreateBitmap(outBit, 0, 0, width, height, matrix, true);
		        if (outRot == null)
		        {
		            TrackingHelper.TrackHandledException(new System.Exception("Couldn't create rotated bitmap"),
		                new Dictionary<string, string>
		                {
		                    {"width", width.ToString()}, {"height", height.ToString()},
		                    {"rotation", rotation.ToString()}, {"scale", scale.ToString()}
		                });
		        }

		        using (var stream = new FileStream(newpath, FileMode.OpenOrCreate))
		        {
		            outBit.Compress(Bitmap.CompressFormat.Jpeg, Convert.ToInt32(quality * 100), stream);
		            stream.Flush();
		        }

		        CopyExifToNew(exif, new ExifInterface(newpath), newpath, width, height);

		        outRot.Recycle();
		        outBit.Recycle();
		        return newpath;
		    }
		    catch (System.Exception e)
		    {
		        Log.Write("ImageHelper.AutoScale()-> Failed {0}", e.ToString());
		        TrackingHelper.TrackHandledException(e);
		        return string.Empty;
		    }
		}

		public Task<string> Photo(bool useCamera, string path, Position position, float quality = 1f, float max = 0f,
			bool preferFrontCamera = false)
		{
			// unused
			var tcs = new TaskCompletionSource<string>();
			return tcs.Task;
		}

		/// <summary>
		/// Reads only the header to get the raw size, then hands off to the options overload.
		/// </summary>
		private static int CalculateInSampleSize(string imagePath, float reqWidth, float reqHeight)
		{
			// Raw height and width of image
			var options = new BitmapFactory.Options {InJustDecodeBounds = true};
			using (var bm = BitmapFactory.DecodeFile(imagePath, options))
			{
			} // bm is null
			return CalculateInSampleSize(options, reqWidth, reqHeight);
		}
		
		private static int CalculateInSampleSize(BitmapFactory.Options options, float reqWidth, float reqHeight)
		{
			// Raw height and width of image
			var height = (float) options.OutHeight;
			var width = (float) options.OutWidth;

			// Calculate ratios of height, width to requested height, width
			var heightRatio = height > reqHeight ? height/reqHeight : 1d;
			var widthRatio = width > reqWidth ? width/reqWidth : 1d;

			// Rounds the larger ratio up to a power of two, as the decoder rounds any other value
			// down to one. For example, 4000x3000 against 2048x2048 gives ratios of 1.95 and 1.46,
			// so the sample size is 2.
			return 1 << (int)System.Math.Ceiling(System.Math.Log2(System.Math.Max(heightRatio, widthRatio)));
		}

		/// <summary>
		/// Unlike CalculateInSampleSize, this rounds down: it picks the largest power of two that
		/// still leaves the decoded image at or above the target, so the caller can scale to an
		/// exact size without enlarging. Zero or negative sizes return 1.
		/// </summary>
		static int CalculateInSampleSizeForScale(BitmapFactory.Options options, float reqWidth, float reqHeight)
		{
			// Raw height and width of image
			var height = (float) options.OutHeight;
			var width = (float) options.OutWidth;
			var inSampleSize = 1;

			if (width <= 0 || height <= 0 || reqWidth <= 0 || reqHeight <= 0)
			{
				return inSampleSize;
			}
			
			if (height > reqHeight || width > reqWidth)
			{
				var halfHeight = height / 2;
				var halfWidth = width / 2;

				// Calculate the largest inSampleSize value that is a power of 2 and keeps both
				// height and width larger than the requested height and width.
				while ((halfHeight / inSampleSize) >= reqHeight && (halfWidth / inSampleSize) >= reqWidth)
				{
					inSampleSize *= 2;
				}
			}

			return inSampleSize;
		}

		/// <summary>
		/// Stores the callback in MainActivity's static field, where it stays until it is replaced.
		/// </summary>
		public void SetChooseImageCallback(IChooseImageCallback callback)
		{
			MainActivity.CHOOSE_IMAGE_CALLBACK = callback;	
		}

	    /// <summary>
	    /// Nothing happens when storage permission is denied. Otherwise the callback, the question
	    /// id and an emptied pending image path are set on MainActivity, and then a picker for any
	    /// image type starts, with its result coming back under REQUEST_CHOOSE_IMAGE.
	    /// </summary>
	    public void ChooseImageWithCallback(IChooseImageCallback callback, string question_id)
	    {
			PermissionUtils.RequestExternalStoragePermission(storageAvailable =>
			{
				if (!storageAvailable)
				{
					return;
				}

				MainActivity.CHOOSE_IMAGE_CALLBACK = callback;
				MainActivity.PENDING_MEDIA_QUESTION = question_id;
				MainActivity.PENDING_IMAGE_PATH = string.Empty;

			    var galleryIntent = new Intent();
			    galleryIntent.SetType("image/*");
			    galleryIntent.SetAction(Intent.ActionGetContent);

			    MainActivity.CONTEXT.StartActivityForResult(galleryIntent, MainActivity.REQUEST_CHOOSE_IMAGE);	
			});
	    }

		public void SetTakeImageCallback(ITakeImageCallback callback)
		{
			MainActivity.TAKE_IMAGE_CALLBACK = callback;	
		}

		public void SetMultiImageCallback(ITakeMultiImageCallback callback)
		{
			MainActivity.TAKE_MULTI_IMAGE_CALLBACK = callback;	
		}

		/// <summary>
		/// Returns silently without a context. The callback and question id are stored before the
		/// permission prompts, so they are set even if the camera or storage permission is then
		/// denied.
		/// </summary>
		public void TakeImageWithCallback(ITakeImageCallback callback, string question_id,
			bool preferFrontCamera = false)
		{
			if (MainActivity.CONTEXT == null)
			{

				return;
			}
			MainActivity.TAKE_IMAGE_CALLBACK = callback;
			MainActivity.PENDING_MEDIA_QUESTION = question_id;


			PermissionUtils.RequestCameraPermission(cameraAvailable =>
			{
				if (!cameraAvailable)
				{
					return;
				}
				
				PermissionUtils.RequestExternalStoragePermission(storageAvailable =>
				{
					if (!storageAvailable)
					{
						return;
					}

					var environment_takeImage = new Intent(MediaStore.ActionImageCapture);
					// The file name embeds the current UTC time down to the second.
					var newFileName = "talraRel-Merchandiser_" + System.DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss") + ".jpg";

					var sdcard = Environment.ExternalStorageDirectory.AbsolutePath;
					var phone = PCLStorage.FileSystem.Current.LocalStorage.Path;
					// StatFs.AvailableBytes needs API 18, so older devices skip this storage log.
					// The external StatFs may throw and is then left null, which logs -1. Sizes
					// are divided by 1000 twice, so they are decimal megabytes.
					if ((int)Build.VERSION.SdkInt >= 18)
					{
						StatFs statSd = null;
						try
						{
							statSd = new StatFs(sdcard);
						}
						catch { }
						var statPhone = new StatFs(phone);
                        var storage_external = -1d;
                        var storage_internal = -1d;
                        if (statSd != null)
                        {
                            storage_external = (double)statSd.AvailableBytes / 1000 / 1000;   
						}
                        if (statPhone != null)
                        {
                            storage_internal = (double)statPhone.AvailableBytes / 1000 / 1000;      
                        }

                        Log.Write(
							$"ImageHelper.TakeImageWithCallback()-> Available storage (MB): external - {storage_external:0.##}, internal - {storage_internal:0.##}");

					}
					// The full target path is stored in MainActivity.PENDING_IMAGE_PATH in the
					// same expression. The camera receives it as its output target: through a
					// FileProvider Uri on API 22 and later, because forTakeImage is set, or
					// through a file Uri before that.
					using (
						var tempFile =
							new Java.IO.File(MainActivity.PENDING_IMAGE_PATH = phone + "/" + newFileName))
					{
						environment_takeImage.PutExtra(MediaStore.ExtraOutput,
							GetUri(MainActivity.CONTEXT, tempFile, false, true));
					}

					if (preferFrontCamera)
					{
						environment_takeImage.PutExtra("android.intent.extras.CAMERA_FACING", 1);
					}

					// Grants the camera app read access to the output Uri.
					environment_takeImage.SetFlags(ActivityFlags.GrantReadUriPermission);
					MainActivity.CONTEXT.StartActivityForResult(environment_takeImage, MainActivity.REQUEST_TAKE_IMAGE);	
				});
			});
		}

		/// <summary>
		/// Returns null when file or context is null, and Uri.Empty when building the Uri throws.
		/// The provider authority is built from the package name and must match the one declared
		/// for the FileProvider.
		/// </summary>
		public static global::Android.Net.Uri GetUri(Context context, Java.IO.File file, bool useFileProvider = false, bool forTakeImage = false)
		{
			try
			{
				global::Android.Net.Uri result = null;
				if (file != null && context != null)
				{
					if (useFileProvider || (forTakeImage && (int) Build.VERSION.SdkInt >= 22))
					{
						var pkgName = context.ApplicationContext.PackageName;
						result = FileProvider.GetUriForFile(context, $"{pkgName}.{pkgName}.provider", file);
					}
					else
					{
						result = global::Android.Net.Uri.FromFile(file);
					}
				}
			    return result;
			}
			catch (System.Exception e)
			{
				TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Warning);
				return global::Android.Net.Uri.Empty;
			}
		}

		/// <summary>
		/// After both permissions are granted, the callback goes into MainActivity, and the
		/// question and place ids go to PanoramicActivity as intent extras.
		/// </summary>
		public void TakePanoramicWithCallback(ITakePanoramicCallback callback, string questionId, string placeId)
		{
			PermissionUtils.RequestCameraPermission(cameraAvailable =>
			{
				if (!cameraAvailable)
				{
					return;
				}

				PermissionUtils.RequestExternalStoragePermission(storageAvailable =>
				{
					if (!storageAvailable)
					{
						return;
					}

					MainActivity.TAKE_PANORAMIC_CALLBACK = callback;

					var intent = new Intent(MainActivity.CONTEXT, typeof(PanoramicActivity));
					intent.PutExtra(PanoramicActivity.DATA_QUESTION_ID, questionId);
					intent.PutExtra(PanoramicActivity.DATA_PLACE_ID, placeId);

					MainActivity.CONTEXT.StartActivityForResult(intent, MainActivity.REQUEST_TAKE_PANORAMIC_IMAGE);
				});
			});
		}

		/// <summary>
		/// A null question falls back to the string overload with a null id and the defaults of
		/// quality 1 and scale 0. Otherwise the question's id, JPEG quality and photo scale are
		/// passed on.
		/// </summary>
		public void TakeMultiImagesWithCallback(ITakeMultiImageCallback callback, QuestionModel question, string placeId)
		{
			// default the image scaling and options in the multicapture
			if (question == null)
			{
				TakeMultiImagesWithCallback(callback, (string) null, placeId);
				return;
			}

			TakeMultiImagesWithCallback(callback, question._id, placeId, question.JpegQuality, question.PhotoScale);
		}

		/// <summary>
		/// Sets the callback and pending question id on MainActivity only after both permissions
		/// are granted. It then starts LegacyMultiImageActivity with the ids, the callback's
		/// question name, quality, scale and text-recognition flag as extras.
		/// </summary>
		public void TakeMultiImagesWithCallback(ITakeMultiImageCallback callback, string questionId,
			string placeId, float imageQuality = 1, float imageScale = 0, 
			bool include_barcode = false, bool include_text_recognition = false)
		{
			PermissionUtils.RequestCameraPermission(cameraAvailable =>
			{
				if (!cameraAvailable)
				{
					return;
				}

				PermissionUtils.RequestExternalStoragePermission(storageAvailable =>
				{
					if (!storageAvailable)
					{
						return;
					}

					MainActivity.TAKE_MULTI_IMAGE_CALLBACK = callback;
					MainActivity.PENDING_MEDIA_QUESTION = questionId;

					var intent = new Intent(MainActivity.CONTEXT, typeof(LegacyMultiImageActivity));
					intent.PutExtra("dataQuestionId", questionId);
					intent.PutExtra("dataPlaceId", placeId);
					intent.PutExtra("questionName", callback.QuestionName);
					intent.PutExtra(CameraActivity.DATA_IMAGE_QUALITY, imageQuality);
					intent.PutExtra(CameraActivity.DATA_IMAGE_SCALE, imageScale);
					intent.PutExtra(CameraActivity.DATA_INCLUDE_TEXT_RECOGNITION, include_text_recognition);
                    
					MainActivity.CONTEXT.StartActivityForResult(intent, MainActivity.REQUEST_TAKE_MULTI_IMAGE);
				});
			});
		}

		/// <summary>
		/// Copies each listed tag present in oldExif onto newExif, writes the image size tags, and
		/// saves them to the file at path; a save failure is logged, not thrown. width and height
		/// describe the written pixels. When both are 0 the source's size tags are kept, or "0" is
		/// written if the source has none or oldExif is null.
		/// </summary>
		private static void CopyExifToNew(ExifInterface oldExif, ExifInterface newExif, string path, int width = 0,
			int height = 0)
		{
			var attributesToCopy = new[]
			{
				ExifInterface.TagOrientation, // fail save in case rotation is missed
				ExifInterface.TagDatetime,
				ExifInterface.TagGpsLatitude, ExifInterface.TagGpsLatitudeRef,
				ExifInterface.TagGpsLongitude, ExifInterface.TagGpsLongitudeRef,
				ExifInterface.TagFlash, ExifInterface.TagMake, ExifInterface.TagModel, ExifInterface.TagWhiteBalance,
				ExifInterface.TagGpsAltitude, ExifInterface.TagGpsAltitudeRef, ExifInterface.TagGpsTimestamp
			};
			if (oldExif != null)
			{
				foreach (var s in attributesToCopy)
				{
					if (oldExif.GetAttribute(s) != null)
					{
						newExif.SetAttribute(s, oldExif.GetAttribute(s));
					}
				}
			}

			// height/width are the post-change values (if you need to limit image size)
			var heightString = height.ToString();
			var widthString = width.ToString();
			// Only the pair 0,0 triggers the fallback. Callers pass 0,0 for byte copies, and
			// SaveByScale returns it after a failed transform.
			if (width == 0 && height == 0)
			{
				heightString = oldExif?.GetAttribute(ExifInterface.TagImageLength) ?? heightString;
				widthString = oldExif?.GetAttribute(ExifInterface.TagImageWidth) ?? widthString;
			}
			newExif.SetAttribute(ExifInterface.TagImageLength, heightString);
			newExif.SetAttribute(ExifInterface.TagImageWidth, widthString);

			try
			{
				newExif.SaveAttributes();
			}
			catch (System.Exception ex)
			{
				var e = new ImageHelperException("Couldn't save exif attributes.");
				TrackingHelper.TrackHandledException(e,
					new Dictionary<string, string> {{"message", ex.Message}, {"path", path}});
			}
		}

		/// <summary>
		/// No EXIF means no rotation.
		/// </summary>
		int GetRotation(ExifInterface exif)
		{
            if (exif == null) { return 0; }
            var orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int) global::Android.Media.Orientation.Normal);
		    return GetRotation(orientation);
		}

        /// <summary>
        /// Maps the three pure rotations to degrees for Matrix.PostRotate. Normal, Undefined, the
        /// mirrored values and anything else give 0.
        /// </summary>
        int GetRotation(int orientation)
        {
			var rotation = 0;
			switch (orientation)
			{
				case (int)global::Android.Media.Orientation.Rotate180:
					rotation = 180;
					break;
				case (int)global::Android.Media.Orientation.Rotate90:
					rotation = 90;
					break;
				case (int)global::Android.Media.Orientation.Rotate270:
					rotation = 270;
					break;
            }
            return rotation;
        }

		/// <summary>
		/// path is relative to the app's local storage folder. Each field is the raw EXIF string
		/// and may be null; the date prefers DateTime and falls back to the GPS time stamp.
		/// </summary>
		public ExifData GetExifData(string path)
		{
			var data = new ExifData() {device_os = "android"};

			var exif = new ExifInterface(PCLStorage.FileSystem.Current.LocalStorage.Path + "/" + path);
			if (exif == null)
			{
				return data;
			}
			data.altitude = exif.GetAttribute(ExifInterface.TagGpsAltitude);
			data.altitudeRef = exif.GetAttribute(ExifInterface.TagGpsAltitudeRef);
			data.date = exif.GetAttribute(ExifInterface.TagDatetime) ??
			            exif.GetAttribute(ExifInterface.TagGpsTimestamp);
            data.latitude = exif.GetAttribute(ExifInterface.TagGpsLatitude);
			data.latitudeRef = exif.GetAttribute(ExifInterface.TagGpsLatitudeRef);
			data.longitude = exif.GetAttribute(ExifInterface.TagGpsLongitude);
			data.longitudeRef = exif.GetAttribute(ExifInterface.TagGpsLongitudeRef);
			data.make = exif.GetAttribute(ExifInterface.TagMake);
			data.model = exif.GetAttribute(ExifInterface.TagModel);
            data.orientation = exif.GetAttribute(ExifInterface.TagOrientation);
			data.width = exif.GetAttribute(ExifInterface.TagImageWidth);
			data.height = exif.GetAttribute(ExifInterface.TagImageLength);

			return data;
		}

        /// <summary>
        /// Mirrors the cap that AutoScale's factor overload puts on the long side, so 0.5 gives
        /// 1024. A factor outside (0, 1) returns 0, matching the case where AutoScale does not
        /// resize.
        /// </summary>
        public int GetTargetImageSize(float scaleFactor)
        {
            if (scaleFactor <= 0 || scaleFactor >= 1)
            {
				return 0;
            }
            return (int)(ImageSizeLimit * scaleFactor);
        }

		/// <summary>
		/// Without a context the request is logged and dropped. The question, callback and add-more
		/// action go to the viewer activity through its static fields, and only the index travels
		/// as an intent extra.
		/// </summary>
		public void ShowFullSizeView(QuestionModel question, int index, ImagePage.IImagePageCallback callback, System.Action addMore)
		{
			var context = (Context)MainActivity.CONTEXT;
			if (context == null)
			{
				var err = new System.InvalidOperationException(
					"Full size photo view was requested but context isn't available.");
				TrackingHelper.TrackHandledException(err, new Dictionary<string, string>{{"question_id", question?._id}});
				return;
			}
			Intent intent = new Intent(context, typeof(talraRel.Android.Activities.FullSizeImageViewActivity));
			

			talraRel.Android.Activities.FullSizeImageViewActivity.QUESTION = question;
			talraRel.Android.Activities.FullSizeImageViewActivity.CALLBACK = callback;
			talraRel.Android.Activities.FullSizeImageViewActivity.addMore = addMore;

			intent.PutExtra("index", index);
			context.StartActivity(intent);
		}

		/// <summary>
		/// orientation is a raw EXIF value from 1 to 8, and 1 or an unknown value returns the same
		/// bitmap. Values 2, 4, 5 and 7 add a horizontal mirror, while 3, 6 and 8 only rotate. On
		/// success the input is recycled and a new bitmap returned, so callers must drop the old
		/// reference; on out-of-memory the input comes back unchanged.
		/// </summary>
		public static Bitmap RotateBitmap(Bitmap bitmap, int orientation)
		{
			if (orientation == 1)
			{
				return bitmap;
			}

			var matrix = new Matrix();
			switch (orientation)
			{
				case 2:
					matrix.SetScale(-1, 1);
					break;
				case 3:
					matrix.SetRotate(180);
					break;
				case 4:
					matrix.SetRotate(180);
					matrix.PostScale(-1, 1);
					break;
				case 5:
					matrix.SetRotate(90);
					matrix.PostScale(-1, 1);
					break;
				case 6:
					matrix.SetRotate(90);
					break;
				case 7:
					matrix.SetRotate(-90);
					matrix.PostScale(-1, 1);
					break;
				case 8:
					matrix.SetRotate(-90);
					break;
				default:
					return bitmap;
			}
			try
			{
				var newBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
				bitmap.Recycle();
				return newBitmap;
			}
			catch (Java.Lang.OutOfMemoryError e)
			{
				TrackingHelper.TrackHandledException(e, TrackingHelper.ExceptionSeverity.Critical);
				return bitmap;
			}
		}
    }
}
