/*
 * For time pickers flagged as 24-hour, replaces the native control with a read-only text field.
 * The field shows the formatted time and opens a 24-hour time dialog when it is clicked or
 * focused. Each opening first disables the previous dialog's listener, so only the newest dialog
 * can write the chosen time back to the picker's Time property.
 */
using Android.App;
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AU = Android.Util;
using AW = Android.Webkit;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.ExtendedTimePicker), typeof(talraRel.Android.ExtendedTimePickerRenderer_Android))]
namespace talraRel.Android
{
    public class ExtendedTimePickerRenderer_Android : TimePickerRenderer
    {
        TimePickerDialog dialog;
        public ExtendedTimePicker basePicker;

        TimeSetListener listener;
        global::Android.Widget.EditText currentControl;

        public ExtendedTimePickerRenderer_Android(global::Android.Content.Context context) : base(context)
        {
        }
        public ExtendedTimePickerRenderer_Android(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement is ExtendedTimePicker ep)
            {
                if (ep.is24Hour)
                {
                    // Detaches the handlers from any earlier field, so a replaced control no
                    // longer opens dialogs.
                    if (currentControl != null && currentControl.Handle!=IntPtr.Zero)
                    {
                        currentControl.Click -= Control_Click;
                        currentControl.FocusChange -= Control_FocusChange;
                        currentControl = null;
                    }
                    basePicker = ep;
                    SetNativeControl(new global::Android.Widget.EditText(Forms.Context));
                    Control.Click += Control_Click;
                    currentControl = Control;
                    // The regex turns each H outside single-quoted literals into h. Its lookahead
                    // requires an even number of quotes in the rest of the format, so "HH 'H'"
                    // becomes "hh 'H'".
                    Control.Text = String.Format("{0:" + Regex.Replace(ep.Format, "H(?=(?:[^']*'[^']*')*[^']*\\Z)", "h") + "}", ep.Time);
                    // With no key listener the field cannot be typed into, so the dialog is the
                    // only way to change the time.
                    Control.KeyListener = null;
                    Control.FocusChange += Control_FocusChange;                                        
                }
            }
        }

        void Control_FocusChange(object sender, global::Android.Views.View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowTimePicker();
            }
        }

        void Control_Click(object sender, EventArgs e)
        {
            ShowTimePicker();
        }

        void ShowTimePicker()
        {
            // Resets the earlier dialog state first and disables its listener, so an older dialog
            // still on screen cannot overwrite the time.
            OnCancelDialog(null,null);
            listener = new TimeSetListener(basePicker);
            // The dialog opens at the picker's current hours and minutes, with its 24-hour flag
            // set.
            dialog = new TimePickerDialog(Forms.Context, listener, basePicker.Time.Hours, basePicker.Time.Minutes, true);                                
            dialog.CancelEvent += OnCancelDialog;
            dialog.Show();
        }

        void OnCancelDialog(object sender, EventArgs e)
        {
            if (dialog != null && dialog.Handle != IntPtr.Zero)
            {
                dialog.CancelEvent -= OnCancelDialog;
            }
            if (listener != null && listener.Handle != IntPtr.Zero)
            {
                listener.isDisabled = true;
            }
            listener = null;
            dialog = null;
        }

        class TimeSetListener : Java.Lang.Object, TimePickerDialog.IOnTimeSetListener
        {
            public bool isDisabled;

            Xamarin.Forms.TimePicker control;
            public TimeSetListener(Xamarin.Forms.TimePicker control)
            {
                this.control = control;
            }
            public void OnTimeSet(global::Android.Widget.TimePicker view, int hourOfDay, int minute)
            {
                // Ignores callbacks once the listener is disabled or its Java peer is gone.
                // Seconds are always set to zero.
                if (isDisabled || control==null || Handle == IntPtr.Zero) return;
                control.SetValue(TimePicker.TimeProperty, new TimeSpan(hourOfDay, minute, 0));
            }
        }
    }
}
