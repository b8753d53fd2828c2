/*
 * A focus change listener whose callback does nothing; the extended web view attaches it.
 */
using System;

using Android.Views;

using Java.Lang;

namespace talraRel.Android
{
    public class OnFocusChangeListener : Java.Lang.Object, global::Android.Views.View.IOnFocusChangeListener
    {
        public void OnFocusChange(global::Android.Views.View v, bool hasFocus)
        {
        }
    }
}
