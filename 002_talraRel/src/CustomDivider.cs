/*
 * Section header drawn between two horizontal borders, showing its text upper-cased. When
 * collapsable, a tap anywhere on the divider calls Toggle, which flips a state, swaps the arrow
 * image and reports the new state through OnToggled; otherwise the text is simply centered.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class CustomDivider : StackLayout
	{
		private bool updateToggleImage;
		Image image;
		public CustomLabel label;

		public delegate void BoolDelegate(bool toggle);

		public event BoolDelegate OnToggled;

		public string Text
		{
			set
			{
				if (label != null) {
					label.Text = value;
				}
			}
		}

		/// <summary>
		/// Starts true, so the first tap reports false.
		/// </summary>
		private bool isToggled = true;
		public CustomDivider (string text, bool collapsable = false, bool updateToggleImage = true)
		{
			Spacing = 0;
			BackgroundColor = UI.BackgroundGrey;
			this.updateToggleImage = updateToggleImage;

			Children.Add(new BoxView(){ Style = UI.Styles.BorderH });

			if (collapsable) {
				// The image starts as collapse.png only when updateToggleImage is true; with it
				// false the image stays expand.png, since Toggle then never changes it.
				image = new Image {
					HeightRequest = 25,
					WidthRequest = 25,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					HorizontalOptions = LayoutOptions.EndAndExpand,
					Aspect = Aspect.AspectFit,
					Source = ImageSource.FromFile (updateToggleImage ? "collapse.png" : "expand.png")
				};

				label = new CustomLabel (UI.Styles.TableSection) {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Text=(text.OnNull ("")).ToUpper()
				};

				Children.Add (new StackLayout () {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal,
					Padding = new Thickness(8, 8, 8, 6),
					Children = {
						label,
						image
					}
				});

				// Registered on the whole divider, not only on the image.
				GestureRecognizers.Add(new TapGestureRecognizer(){
					Command = new Command (()=>{Toggle ();})
				});
			}else {
				label = new CustomLabel(UI.Styles.TableSection){
					Text = text.OnNull("").ToUpper (),
					HorizontalTextAlignment = TextAlignment.Center
				};
				Children.Add (new ContentView(){
					Content = label,
					Padding = new Thickness(0, 8, 0, 6),
				});
			}
			Children.Add(new BoxView(){ Style = UI.Styles.BorderH });
		}

		public void Toggle(){
			isToggled = !isToggled;
			if (image != null && updateToggleImage) {
				image.Source = ImageSource.FromFile (isToggled ? "collapse.png": "expand.png");
			}
			if (OnToggled != null) {
				OnToggled (isToggled);
			}
		}
	}
}
