// Stands in for Android.App's dialogs: alert, progress, date and time dialogs shown in a list a host reads and answers (tap a button, pick a date, press back).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		static readonly List<Dialog> showing = new List<Dialog>();
		// The dialogs on screen, oldest first; the last one is in front.
		public static IReadOnlyList<Dialog> Showing { get { lock (showing) return showing.ToList(); } }

		protected readonly Context context;
		bool cancelable = true;
		internal IDialogInterfaceOnCancelListener cancelListener;

		public Dialog(Context context) { this.context = context; }

		public string Title { get; private set; }
		public View CustomTitle { get; private set; }
		public View ContentView { get; internal set; }
		public bool IsShowing { get; private set; }
		public bool Cancelable => cancelable;

		public event EventHandler CancelEvent;
		public event EventHandler DismissEvent;

		public virtual void SetTitle(string title) => Title = title;
		public void SetCancelable(bool flag) => cancelable = flag;

		public virtual void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			lock (showing) showing.Add(this);
			ContentView?.DispatchAttached(true);
			Host.Record("dialog shown: " + this);
		}

		public void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			lock (showing) showing.Remove(this);
			ContentView?.DispatchAttached(false);
			DismissEvent?.Invoke(this, EventArgs.Empty);
			Host.Record("dialog dismissed: " + Title);
		}

		// The back key: a cancelable dialog is cancelled (cancel listener, CancelEvent) and dismissed.
		public void Cancel()
		{
			if (!IsShowing) return;
			cancelListener?.OnCancel(this);
			CancelEvent?.Invoke(this, EventArgs.Empty);
			Dismiss();
		}

		public bool OnBackPressed()
		{
			if (!cancelable) return false;
			Cancel();
			return true;
		}

		public override string ToString() => GetType().Name + (Title != null ? " \"" + Title + "\"" : "");
	}

	public class AlertDialog : Dialog
	{
		readonly Dictionary<DialogButtonType, Button> buttons = new Dictionary<DialogButtonType, Button>();

		protected AlertDialog(Context context) : base(context) { }

		public string Message { get; private set; }
		public void SetMessage(string message) => Message = message;

		// A button: its handler runs on a tap, then the dialog goes (unless the button got its own click listener).
		void AddButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
		{
			var button = new Button(context) { Text = text, Id = (int)which };
			button.Click += (s, e) =>
			{
				handler?.Invoke(this, new DialogClickEventArgs((int)which));
				Dismiss();
			};
			buttons[which] = button;
		}

		internal void AddListenerButton(DialogButtonType which, string text, IDialogInterfaceOnClickListener listener) =>
			AddButton(which, text, (s, e) => listener?.OnClick(this, e.Which));

		public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Positive, text, handler);
		public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Negative, text, handler);
		public void SetButton3(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Neutral, text, handler);

		// The dialog's buttons exist once it is shown, as on a device.
		public Button GetButton(int whichButton) => IsShowing && buttons.TryGetValue((DialogButtonType)whichButton, out var b) ? b : null;
		public IReadOnlyDictionary<DialogButtonType, Button> Buttons => buttons;

		public override string ToString() =>
			base.ToString() + (Message != null ? ": " + Message : "") + (buttons.Count > 0 ? " [" + string.Join(" | ", buttons.OrderBy(b => b.Key).Select(b => b.Value.Text)) + "]" : "");

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();
			public Builder(Context context) { this.context = context; }

			Builder Step(Action<AlertDialog> a) { steps.Add(a); return this; }
			public Builder SetTitle(string title) => Step(d => d.SetTitle(title));
			public Builder SetMessage(string message) => Step(d => d.SetMessage(message));
			public Builder SetView(View view) => Step(d => d.ContentView = view);
			public Builder SetCancelable(bool cancelable) => Step(d => d.SetCancelable(cancelable));
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(DialogButtonType.Positive, text, handler));
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(DialogButtonType.Negative, text, handler));
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(DialogButtonType.Neutral, text, handler));
			public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => Step(d => d.AddListenerButton(DialogButtonType.Positive, text, listener));
			public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => Step(d => d.AddListenerButton(DialogButtonType.Negative, text, listener));
			public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => Step(d => d.cancelListener = listener);

			public AlertDialog Create()
			{
				var d = new AlertDialog(context);
				foreach (var s in steps) s(d);
				return d;
			}

			public AlertDialog Show()
			{
				var d = Create();
				d.Show();
				return d;
			}
		}
	}

	/// <summary>
	/// There is no spinner, bar or progress value here; Android's ProgressDialog draws one and has
	/// setters for its progress and style.
	/// </summary>
	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { }
	}

	public class DatePickerDialog : AlertDialog
	{
		readonly IOnDateSetListener listener;

		public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
		{
			this.listener = listener;
			DatePicker = new DatePicker(context);
			DatePicker.UpdateDate(year, month, dayOfMonth);
			ContentView = DatePicker;
			SetButton("OK", (s, e) => listener?.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
			SetButton2("Cancel", (s, e) => Cancel());
		}

		public DatePicker DatePicker { get; }
		/// <summary>
		/// The view is ignored here and CustomTitle stays null; Android shows the given view in
		/// place of the title.
		/// </summary>
		public void SetCustomTitle(View customTitleView) { }

		public interface IOnDateSetListener : Android.Runtime.IJavaObject
		{
			void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
		}
	}

	public class TimePickerDialog : AlertDialog
	{
		/// <summary>
		/// is24HourView is ignored here; on Android it chooses between the 12-hour and 24-hour
		/// clock in the picker.
		/// </summary>
		public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
		{
			TimePicker = new TimePicker(context) { Hour = hourOfDay, Minute = minute };
			ContentView = TimePicker;
			SetButton("OK", (s, e) => listener?.OnTimeSet(TimePicker, TimePicker.Hour, TimePicker.Minute));
			SetButton2("Cancel", (s, e) => Cancel());
		}

		public TimePicker TimePicker { get; }

		public interface IOnTimeSetListener : Android.Runtime.IJavaObject
		{
			void OnTimeSet(TimePicker view, int hourOfDay, int minute);
		}
	}
}
