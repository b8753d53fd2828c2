/*
 * Labels that start from the shared default label style, optionally override the text colour, and
 * turn a requested named font size into a point size after a per-platform adjustment. The
 * constructor that takes a Style applies only that style.
 */
using Xamarin.Forms;
namespace talraRel
{
	public class CustomLabel : Label
	{
		public static class Size { public const NamedSize small = NamedSize.Small, medium = NamedSize.Medium; }

		public CustomLabel(NamedSize size = NamedSize.Medium, Color color = default(Color))
		{
			Style = UI.Styles.LabelDefault;
			if (color != default(Color)) TextColor = color;
			// Medium is left to the style. On Android each other size moves one step up, and Large
			// stays Large: Micro becomes Small, Small becomes Medium.
			if(size != NamedSize.Medium) FontSize = Device.GetNamedSize(OSFontSize(size), this);
		}

		public CustomLabel(Style style)
		{
			Style = style;
		}

		NamedSize OSFontSize(NamedSize size)
		{
			if(App.IsAndroid)
			{
				switch(size)
				{
					case NamedSize.Micro:
						size = NamedSize.Small;
						break;
					case NamedSize.Small:
						size = NamedSize.Medium;
						break;
					case NamedSize.Medium:
						size = NamedSize.Large;
						break;
					case NamedSize.Large:
						size = NamedSize.Large;
						break;
				}
			}
			return size;
		}
	}

	public class MaxSizeLabel : CustomLabel
	{
		public MaxSizeLabel()
		{

		}
	}
}
