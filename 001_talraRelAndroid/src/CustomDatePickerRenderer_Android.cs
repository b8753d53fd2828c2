/*
 * Replaces the Forms date picker on Android with a read-only text field that opens a native date
 * dialog, and can hide the day or year column depending on the picker's format. OnElementChanged
 * reads the format into three visibility fields, builds the text field and hooks its click and
 * focus events to ShowDatePicker. ShowDatePicker builds the dialog once and then hides the chosen
 * columns, by view id on API 21 and later or by reflection over private fields on older versions.
 * When the user confirms, the dialog calls OnDateSet, which passes the date back to the custom
 * element.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Java.Lang.Reflect;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.CustomDatePicker_Android), typeof(talraRel.Android.CustomDatePickerRenderer_Android))]
namespace talraRel.Android
{
    /// <summary>
    /// Implements IOnDateSetListener so it can pass itself to the dialog as the listener that
    /// receives OnDateSet.
    /// </summary>
    public class CustomDatePickerRenderer_Android : DatePickerRenderer, DatePickerDialog.IOnDateSetListener
    {
        public CustomDatePickerRenderer_Android(global::Android.Content.Context context) : base(context)
        {
        }
        public CustomDatePickerRenderer_Android(System.IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer)
        {
        }
        /// <summary>
        /// Created on the first ShowDatePicker call and reused afterwards, so later opens keep
        /// whatever date the dialog last held.
        /// </summary>
        private DatePickerDialog dialog;
        private CustomDatePicker_Android basePicker;

        /// <summary>
        /// All three columns start visible. OnElementChanged may switch one of them to Gone, and
        /// ShowDatePicker applies them after the dialog is shown.
        /// </summary>
        private ViewStates monthVisible = ViewStates.Visible;
        private ViewStates yearVisible = ViewStates.Visible;
        private ViewStates dayVisible = ViewStates.Visible;

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.DatePicker> e)
        {
            base.OnElementChanged(e);

            var customDatePicker = e.NewElement as CustomDatePicker_Android;
            if (customDatePicker != null)
            {
                basePicker = customDatePicker;
                // Only these two exact strings hide a column: "MM/dd" hides the year and "MM/yyyy"
                // hides the day. Any other format leaves all three visible.
                switch (basePicker.Format)
                {
                    case "MM/dd":
                        yearVisible = ViewStates.Gone;
                        break;
                    case "MM/yyyy":
                        dayVisible = ViewStates.Gone;
                        break;
                }

                SetNativeControl(new EditText(Xamarin.Forms.Forms.Context));
                Control.Click += Control_Click;
                // Without showInitialValue the field starts empty, even though the element already
                // has a Date.
                if(customDatePicker.showInitialValue) Control.Text = basePicker.Date.ToString(basePicker.Format);

                // With no key listener, typing cannot edit the text, so the value can only come
                // from the dialog.
                Control.KeyListener = null;
                // Both focus gain and click open the dialog, so the first tap, which only gives
                // the field focus, still opens it.
                Control.FocusChange += Control_FocusChange;

                // Only the displayed text is cleared here; the element's Date is not touched.
                basePicker.OnDateClearRequest += () => { Control.Text = ""; };
            }
        }

        void Control_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowDatePicker();
            }
        }

        void Control_Click(object sender, System.EventArgs e)
        {
            ShowDatePicker();
        }

        void ShowDatePicker()
        {
            // Does nothing until an element has been bound. Once the dialog exists, the else
            // branch just shows it again.
            if (dialog == null && basePicker != null)
            {
                // DateTime months run from 1 to 12, but Android's dialog expects them from 0 to
                // 11, so March (3) is passed as 2.
                var month = basePicker.Date.Month;
                if (month == 0) month = 11;
                else
                    month--;
                dialog = new DatePickerDialog(Xamarin.Forms.Forms.Context, this, basePicker.Date.Year, month, basePicker.Date.Day);
                // An empty layout used as the custom title hides the dialog's default date header.
                dialog.SetCustomTitle(new LinearLayout(Xamarin.Forms.Forms.Context));
                DatePicker picker = dialog.DatePicker;
                dialog.Show();

                // On API 21 and later each column is found by its framework id. GetIdentifier
                // returns 0 and FindViewById returns null when a layout lacks a column, and that
                // column is then skipped.
                if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)
                {
                    int dayID = Resources.System.GetIdentifier("day", "id", "android");
                    if (dayID != 0)
                    {
                        View dayPicker = picker.FindViewById(dayID);
                        if (dayPicker != null)
                        {
                            dayPicker.Visibility = dayVisible;
                        }
                    }

                    int monthID = Resources.System.GetIdentifier("month", "id", "android");
                    if (monthID != 0)
                    {
                        View monthPicker = picker.FindViewById(monthID);
                        if (monthPicker != null)
                        {
                            monthPicker.Visibility = monthVisible;
                        }
                    }

                    int yearID = Resources.System.GetIdentifier("year", "id", "android");
                    if (yearID != 0)
                    {
                        View yearPicker = picker.FindViewById(yearID);
                        if (yearPicker != null)
                        {
                            yearPicker.Visibility = yearVisible;
                        }
                    }
                }
                else
                {
                    // Older versions keep the columns in private fields of the DatePicker class.
                    // Two names are checked for each column, and Accessible must be set before Get
                    // can read a private field.
                    foreach (Field datePickerDialogField in picker.Class.GetDeclaredFields())
                    {
                        if (datePickerDialogField.Name.Equals("mDayPicker") ||
                        datePickerDialogField.Name.Equals("mDaySpinner"))
                        {
                            datePickerDialogField.Accessible = true;
                            Java.Lang.Object dayPicker = datePickerDialogField.Get(picker);
                            if (dayPicker != null)
                            {
                                ((View)dayPicker).Visibility = dayVisible;
                            }
                        }

                        if (datePickerDialogField.Name.Equals("mMonthPicker") ||
                        datePickerDialogField.Name.Equals("mMonthSpinner"))
                        {
                            datePickerDialogField.Accessible = true;
                            Java.Lang.Object monthPicker = datePickerDialogField.Get(picker);
                            if (monthPicker != null)
                            {
                                ((View)monthPicker).Visibility = monthVisible;
                            }
                        }

                        if (datePickerDialogField.Name.Equals("mYearPicker") ||
                        datePickerDialogField.Name.Equals("mYearSpinner"))
                        {
                            datePickerDialogField.Accessible = true;
                            Java.Lang.Object yearPicker = datePickerDialogField.Get(picker);
                            if (yearPicker != null)
                            {
                                ((View)yearPicker).Visibility = yearVisible;
                            }
                        }
                    }
                }
            }
            else
            {
                dialog.Show();
            }
        }

        /// <summary>
        /// Called by the dialog when the user confirms. Android's month is 0-based, so 2 becomes 3
        /// (March) before the DateTime is built.
        /// </summary>
        public void OnDateSet(DatePicker picker, int year, int month, int day)
        {
            var elem = basePicker;
            // Ignores the callback if no custom element was ever bound.
            if (elem == null) return;

            month++;

            var date = new System.DateTime(year, month, day);
            basePicker.SetDate(date);
        }
    }
}
