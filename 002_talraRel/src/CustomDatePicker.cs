/*
 * Provides two platform date pickers and the list data for the iOS one. The iOS picker raises a
 * Date property change on every assignment and builds its PickerData once from the starting date
 * and format. Both pickers only relay a clear request through OnDateClearRequest and never reset
 * Date themselves.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;

namespace talraRel
{
	public class CustomDatePicker_iOS : Picker
	{
		private DateTime _Date;
		public const string MONTH_YEAR_FORMAT = "MM/yyyy";
		public const string MONTH_DAY_FORMAT = "MM/dd";
		public const string MONTH_DAY_YEAR_FORMAT = "MM/dd/yyyy";

		public PickerData data;
		public string Format;
		public bool showInitialValue;

		public DateTime Date
		{
			get { return _Date; }
			set {
				_Date = value;
				OnPropertyChanged ("Date");
			}
		}

		public delegate void EmptyHandler();

		public event EmptyHandler OnDateClearRequest;

		public CustomDatePicker_iOS(DateTime date, string format, bool showInitialValue = false){
			Date = date;
			Format = format;
			this.showInitialValue = showInitialValue;

			data = new PickerData (Date, Format);
		}

		public void ClearDate(){
			if (OnDateClearRequest != null) {
				OnDateClearRequest ();
			}
		}
	}

	public class CustomDatePicker_Android : DatePicker
	{
		public bool showInitialValue;

		public void SetDate(DateTime date){
			// Assigning an equal value to a bindable property raises no change, so the
			// notification is raised by hand to let listeners react to the same date again.
			if (Date == date) {
				OnPropertyChanged ("Date");
			}
			Date = date;
		}

		public delegate void EmptyHandler();

		public event EmptyHandler OnDateClearRequest;
		public void ClearDate(){
			if (OnDateClearRequest != null) {
				OnDateClearRequest ();
			}
		}
	}

	public class PickerData{
		public string format;
		public List<string> months = new List<string> () {"January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"}; 
		public List<string> days = new List<string>();
		public List<string> years = new List<string>();

		public PickerData(DateTime date, string format){
			// Years come from the current clock, not from date: i runs -100 to 99, so for current
			// year Y the list spans Y-100 to Y+99, 200 entries.
			var currentYear = DateTime.Now.Year;
			this.format = format;
			switch (format) {
				case CustomDatePicker_iOS.MONTH_YEAR_FORMAT:
					for (int i = -100; i < 100; i++) {
						var year = currentYear + i;
						years.Add (year.ToString ());
					}
					break;
				case CustomDatePicker_iOS.MONTH_DAY_FORMAT:
					// Days follow the month of date, for example 1 through 29 for a leap-year
					// February; a format other than the three constants leaves days and years
					// empty, while months always holds all 12.
					for (int i = 1; i < DateTime.DaysInMonth (date.Year, date.Month) + 1; i++) {
						days.Add (i.ToString ());
					}
					break;
				case CustomDatePicker_iOS.MONTH_DAY_YEAR_FORMAT:					
					for (int i = 1; i < DateTime.DaysInMonth (date.Year, date.Month) + 1; i++) {
						days.Add (i.ToString ());
					}
					for (int i = -100; i < 100; i++) {
						var year = currentYear + i;
						years.Add (year.ToString ());
					}
					break;
			}		
		}
	}
}
