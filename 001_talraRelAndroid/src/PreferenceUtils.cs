/*
 * Thin wrappers over the default SharedPreferences. Single values are read with a null default and
 * written with Apply. Login credentials are written through one editor, and only the keys in
 * LoginKeys are read back.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Preferences;

namespace talraRel.Android
{
	/// <summary>
	/// The app's default shared preferences: the notification token and the login (user_id and
	/// token) that token login reads back through DeviceInfoHelper_Android.GetSharedPreferenceValue.
	/// </summary>
	public static class PreferenceUtils
	{
		/// <summary>
		/// Only these keys are restored, while StoreLoginPreferences writes every key the
		/// dictionary holds.
		/// </summary>
		static readonly string[] LoginKeys = { "user_id", "token" };

		public static ISharedPreferences GetDefaultPreferences(Context context)
		{
			return PreferenceManager.GetDefaultSharedPreferences(context);
		}

		public static string GetDefaultPreference(Context context, string key)
		{
			return GetDefaultPreferences(context).GetString(key, null);
		}

		public static void PutDefaultPreference(Context context, string key, string value)
		{
			GetDefaultPreferences(context).Edit().PutString(key, value).Apply();
		}

		public static void StoreLoginPreferences(Context context, Dictionary<string, string> credentials)
		{
			if (context == null || credentials == null)
				return;

			ISharedPreferencesEditor editor = GetDefaultPreferences(context).Edit();
			foreach (var credential in credentials)
			{
				editor.PutString(credential.Key, credential.Value);
			}
			// Apply commits all credential pairs in one edit and writes them to disk
			// asynchronously.
			editor.Apply();
		}

		public static void RestoreLoginPreferences(Context context, Action<Dictionary<string, string>> credentialCallback)
		{
			if (context == null)
				return;

			ISharedPreferences prefs = GetDefaultPreferences(context);
			var credentials = new Dictionary<string, string>();
			foreach (var key in LoginKeys)
			{
				// A key missing from the preferences is left out of the dictionary rather than
				// stored as null, so the callback gets zero, one or two entries.
				if (prefs.Contains(key))
				{
					credentials[key] = prefs.GetString(key, null);
				}
			}
			credentialCallback?.Invoke(credentials);
		}
	}
}
