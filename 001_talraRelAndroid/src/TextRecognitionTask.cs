/*
 * Runs text recognition on an image file off the UI thread with Android AsyncTask, then passes the
 * results to OnComplete on the UI thread. Execute expects the file path, then the file name. If
 * detection throws, OnComplete receives the previous _results, which is null on a first run.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using talraRel.Controls;
using Object = Java.Lang.Object;

namespace talraRel.Android
{
	public class TextRecognitionTask : AsyncTask
	{
		Context _context;
		TextRecognizerAndroid _textRecognizer;
		List<SurveyTextRecognition> _results;

		public Action<List<SurveyTextRecognition>> OnComplete;

		public TextRecognitionTask (Context context)
		{
			_context = context;
			_textRecognizer = new TextRecognizerAndroid (_context);
		}


		protected override Object DoInBackground (params Object[] @params)
		{
			try {
				var _filePath = @params [0].ToString ();
				var _fileName = @params [1].ToString ();
				_results = _textRecognizer.Detect (_filePath, _fileName);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		protected override void OnPostExecute (Object result)
		{
			base.OnPostExecute (result);

			OnComplete?.Invoke (_results);
		}
	}
}
