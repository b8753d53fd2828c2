/*
 * Entry with a bindable HasBorder flag, a default style and an optional Normalize function.
 * Normalize rewrites Text when the user completes or leaves the entry, and completion then moves
 * focus to OnCompletedFocus if one is set.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class CustomEntry : Entry
	{
		public static readonly BindableProperty HasBorderProperty = 
			BindableProperty.Create(propertyName: "HasBorder", returnType: typeof(bool), declaringType: typeof(CustomEntry),
				defaultValue: false, defaultBindingMode: BindingMode.Default);

		public bool HasBorder
		{
			get { return (bool)GetValue(HasBorderProperty); }
			set { if (HasBorder == value) return; SetValue(HasBorderProperty, value); }
		}

		public ReturnKeyType ReturnKey { get; set; }
		public AutoFillType AutoFill { get; set; }
		public bool DisableReturnKeyIfEmpty {get;set;}

		public View OnCompletedFocus;

		public Func<string, string> Normalize {get;set;}

		public bool ShowToolBar {get;set;} = true;

		public CustomEntry (Style style = null) {
			if (style == null) {
				Style = UI.Styles.EntryDefault;
			} else {
				Style = style;
			}

			if (!App.IsAndroid) {
				HeightRequest = 40;
			}

			// Normalize runs before OnCompleted, so the view focused next sees the rewritten text;
			// an override of OnCompleted that skips the base call loses the focus move.
			Completed += (object sender, EventArgs e) => { 
				if(Normalize != null)
					Text = Normalize(Text);
				OnCompleted(); 
			};

			Unfocused += (object sender, FocusEventArgs e) => { 
				if(Normalize != null)
					Text = Normalize(Text);
			};
		}

		public virtual void OnCompleted(){
			if (OnCompletedFocus != null) {
				OnCompletedFocus.Focus ();
			}
		}

		public enum ReturnKeyType{
			Return,
			Send,
			Done
		};

		public enum AutoFillType{
			None,
			Email,
			Address,
			FirstName,
			LastName,
			Phone,
			Zip
		};
	}
}
