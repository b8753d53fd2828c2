/*
 * Wraps the Google Play services text recognizer: Detect loads an image file, rotates it upright
 * using its EXIF orientation, and returns each detected text block with bounds expressed as
 * fractions of the image size. Null means missing input, no text found or a caught exception.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using talraRel.Controls;
using Java.Util;
using Android.Gms.Vision.Texts;
using Android.Gms.Vision;
using Android.Graphics;
using Android.OS;
using Android.Media;
using Android.Provider;

namespace talraRel.Android
{
	public class TextRecognizerAndroid
	{
		/// <summary>
		/// Built once per instance and reused for every Detect call.
		/// </summary>
		private TextRecognizer textRecognizer;

		public TextRecognizerAndroid(Context context)
		{
			textRecognizer = new TextRecognizer.Builder(context).Build();
		}

		public List<SurveyTextRecognition> Detect(string fileDir, string fileName)
		{
			try
			{
				if (textRecognizer == null || string.IsNullOrEmpty(fileDir) || string.IsNullOrEmpty(fileName))
					return null;

				var helper = new ImageHelper_Android();
				var exif = helper.ResolveExif($"{fileDir}/{fileName}", false);
				var mBitmap = BitmapFactory.DecodeFile($"{fileDir}/{fileName}");
				var orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Orientation.Normal);
				// Rotating before detection puts the returned boxes in the upright image's
				// coordinates.
				mBitmap = ImageHelper_Android.RotateBitmap(mBitmap, orientation);

				Frame imageFrame = new Frame.Builder().SetBitmap(mBitmap).Build();

				var textBlocks = textRecognizer.Detect(imageFrame);

				if (textBlocks != null
					&& textBlocks.Size() > 0)
				{
					var rects = new List<SurveyTextRecognition>();

					var blocks = new List<TextBlock>();

					for (int x = 0; x < textBlocks.Size(); x++)
					{
						var block = (TextBlock)textBlocks.ValueAt(x);
						blocks.Add((TextBlock)textBlocks.ValueAt(x));

						var rect = block.BoundingBox.ToFormsRectangle();

						// Divides by the rotated bitmap's size, so a block at x = 250 in a 1000 px
						// wide bitmap gets X = 0.25; rect holds doubles, so nothing is truncated.
						var normalizedRect = new Xamarin.Forms.Rectangle(rect.X / mBitmap.Width, rect.Y / mBitmap.Height, rect.Width / mBitmap.Width, rect.Height / mBitmap.Height);

						rects.Add(new SurveyTextRecognition { Value = block.Value, Bounds = normalizedRect, Image = fileName });
					}

					mBitmap.Recycle();

					return rects;
				}
				return null;

			}
			catch (Exception ex)
			{
				ex.TrackHandledException();
				return null;
			}
		}		
	}
}
