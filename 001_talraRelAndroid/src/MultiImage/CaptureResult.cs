/*
 * Holds one captured photo's image and thumbnail paths, its selected flag and any recognized
 * texts. IsSuccess tells whether image_path is valid.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Java.Lang;
using talraRel.Controls;

namespace talraRel.Android.MultiImage
{
	public class CaptureResult : Java.Lang.Object
	{
		public string image_path { get; set; }

		public string thumbnail_path { get; set; }

		public bool selected { get; set; }

		public bool IsSuccess
		{
			get
			{
                return image_path.IsValid ();
			}
		}

        public List<SurveyTextRecognition> recognized_texts { get; set; }
    }
}
