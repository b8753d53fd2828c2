/*
 * Applies two CustomEntry settings to the native Android text field when the renderer gets a new
 * element: a keyboard action label for the return key and, on Android 8.0 (API 26) and later, an
 * autofill hint chosen from the AutoFill value. Elements that are not CustomEntry, and runs
 * without a native control, keep what the base renderer made.
 */
using System;
using Android.Content;
using Xamarin.Forms;
using Entry = Xamarin.Forms.Entry;
using EntryRenderer = Xamarin.Forms.Platform.Android.EntryRenderer;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views.InputMethods;
using Android.Widget;
using Android.OS;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomEntry), typeof(talraRel.Android.CustomEntryRenderer_Android))]
namespace talraRel.Android
{
	public class CustomEntryRenderer_Android : EntryRenderer
	{
		public CustomEntryRenderer_Android(Context context) : base(context)
		{
		}

		/// <summary>
		/// Used by the Android runtime when it recreates the managed wrapper around an existing
		/// Java object.
		/// </summary>
		public CustomEntryRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);

			if(!(Control is null)
			   & !(e.NewElement is null))
			{
				if (e.NewElement is CustomEntry Entry)
				{
					// SetImeActionLabel keeps the control's current ImeOptions and changes only
					// the label; ReturnKey values other than Send and Done leave the default key.
					switch (Entry.ReturnKey)
					{
						case CustomEntry.ReturnKeyType.Send:
							Control?.SetImeActionLabel("Send", Control.ImeOptions);
							break;
						case CustomEntry.ReturnKeyType.Done:
							Control?.SetImeActionLabel("Done", Control.ImeOptions);
							break;
					}

					// Autofill hints exist only from API 26, so older devices skip this block.
					if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
					{
						switch (Entry.AutoFill)
						{
							case CustomEntry.AutoFillType.Address:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintPostalAddress });
								break;
							case CustomEntry.AutoFillType.Email:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintEmailAddress });
								break;
							case CustomEntry.AutoFillType.LastName:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintName });
								break;
							// FirstName gets the same full-name hint as LastName. AutoFill values not
							// listed here set no hint.
							case CustomEntry.AutoFillType.FirstName:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintName });
								break;
							case CustomEntry.AutoFillType.Phone:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintPhone });
								break;
							case CustomEntry.AutoFillType.Zip:
								Control?.SetAutofillHints(new string[] { global::Android.Views.View.AutofillHintPostalCode });
								break;
						}
					}
				}
			}
		}
	}
}
