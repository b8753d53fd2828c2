/*
 * Builds a card whose content is a horizontal row holding an optional icon and a centred label,
 * created in GetView and then adjusted through mostly write-only properties. The Text, TextColor,
 * FontSize and IconSpacing setters forward to the views GetView created and do nothing while those
 * views are still null. The icon image is created lazily by whichever of Icon or IconSize is set
 * first.
 */
using Xamarin.Forms;

namespace talraRel {
	public class CardButton : CardView<StackLayout> {
		CustomLabel label;
		Image icon;
		ContentView iconHolder;
		StackLayout viewStack;

        public string Text {
			get { return label?.Text; }
			set { if (label!=null) label.Text=value; }
		}

		public Color TextColor {
			set { if (label!=null) label.TextColor=value; }
		}

		public double FontSize {
			set { if (label!=null) label.FontSize=value; }
		}

		public CustomLabel Label {
			get { return label; }
		}

		public string Icon {
			// A 12×12 image is created only if IconSize has not already made one, so setting
			// IconSize first keeps its size.
			set { 
				if (icon==null) {
					icon=new Image { 
						HeightRequest=12, 
						WidthRequest=12, 
						Aspect=Aspect.AspectFit 
					};
				}
				// The image is placed in iconHolder only on its first valid source. Later calls
				// just swap the source.
				if (Utilities.IsValid(value)) {
					icon.Source=ImageSource.FromFile(value);
					if (icon.Parent==null) iconHolder.Content=icon;
				}
				// An invalid value hides the holder rather than removing the image, so a later
				// valid value shows it again.
				iconHolder.IsVisible=Utilities.IsValid(value);
			}
		}

        public int IconSize {
            set {
                // The image is created here with the requested size if Icon has not yet run, so
                // the two setters work in either order.
                if (icon==null) {
                    icon=new Image { 
                        HeightRequest=value, 
                        WidthRequest=value, 
                        Aspect=Aspect.AspectFit 
                    };
                }
                icon.HeightRequest=value;
                icon.WidthRequest=value;				
            }
        }

        public int IconSpacing {
            set {
				if (viewStack!=null) viewStack.Spacing=value;
            }
        }

		public CardButton() : base(null) {
		}

		protected override StackLayout GetView() {
			label=new CustomLabel(NamedSize.Medium) {
				Style=UI.Styles.LabelCondensedLarge,
				HorizontalOptions=LayoutOptions.FillAndExpand,
				VerticalOptions=LayoutOptions.FillAndExpand,
				VerticalTextAlignment=TextAlignment.Center,
				HorizontalTextAlignment=TextAlignment.Center,
				TextColor=UI.LightBlack,
				Text="{text}"
			};
			iconHolder=new ContentView();
			viewStack=new StackLayout {
				HorizontalOptions=LayoutOptions.CenterAndExpand,
				VerticalOptions=LayoutOptions.FillAndExpand,
				Orientation=StackOrientation.Horizontal,
				Padding=0,
				Spacing=4,
				Children={iconHolder,label}
			};
			return viewStack;
		}
    }
}
