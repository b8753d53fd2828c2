/*
 * Editor that, when built with expandWithText, resizes on each TextChanged from the measured
 * height of the new text at its current width.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class CustomEditor : Editor
	{
		public bool Expands { get; private set; }
		public double MaxHeight { get; set; }
		public bool DisableReturnKeyIfEmpty {get;set;}
		public string Placeholder { get; set; }

		public App.EmptyHandler EnterPressed { get; set; }

		int _padding {
			get {
				return App.IsIos ? 10 : 20;
			}
		}

		public CustomEntry.ReturnKeyType ReturnKey { get; set; }

		public CustomEditor(){
		}

		public CustomEditor(bool expandWithText){
			if (expandWithText) {
				this.Expands = true;
				TextChanged += OnTextChanged;
			}
		}

		private void OnTextChanged(object sender, TextChangedEventArgs e){
			var s = App.DeviceInfo?.MeasureTextSize (e.NewTextValue, Width, FontSize, FontFamily);
			// Above MaxHeight the result is MaxHeight with no padding; otherwise padding is added
			// (10 iOS, 20 elsewhere), so 50 gives 60 on iOS; no measurement gives just the
			// padding.
			HeightRequest = s.HasValue && s.Value > MaxHeight ? MaxHeight : (s.HasValue ? s.Value : 0) + _padding;
			WidthRequest = Width;
			InvalidateMeasure ();
		}

		public void OnEnterPressed(){
			if (EnterPressed != null) {
				EnterPressed ();
			}
		}
	}
}
