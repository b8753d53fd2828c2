/*
 * Holds the app's shared look and feel in one static class. Extension helpers show a connection
 * toast, switch a page in and out of a busy state, read values back out of a Style, and wrap an
 * HTML fragment in a full page for a web view. After them come a color palette, per-platform font
 * names, a numeric size scale and dozens of prebuilt Styles. The nested Styles class reads the
 * colors, fonts and FontSize values when it is first initialized, and each Setter boxes its value
 * then. Busy and NotBusy are a pair, and FormatAsHtml picks one of three private image rewriters
 * on each call before building the document around the result.
 */
using System;
using NControl.Abstractions;
using Xamarin.Forms;
using System.Linq;
using NGraphics;
using Style = Xamarin.Forms.Style;
using Color = Xamarin.Forms.Color;
using TextAlignment = Xamarin.Forms.TextAlignment;
using Survey.Helper;
using System.Web;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Text;
using Xamarin.Forms.Xaml;

namespace talraRel
{
	/// <summary>
	/// Static so that its helpers can be extension methods on Page, Color and Style. The only
	/// mutable state is the FontSize fields and the spinner controls that Busy inserts into pages.
	/// </summary>
	public static class UI
	{
		#region Helpers

		/// <summary>
		/// Returns true without any check when page is null, so a caller that passes no page goes
		/// on as if online. Otherwise it asks App.Api.IsConnected. On false it starts the toast
		/// from ShowConnectionMsg and returns false at once. The toast call is not awaited, so the
		/// result is returned before the notification is shown or dismissed. Typical use: if
		/// (!await this.ConnectedMsg()) return;
		/// </summary>
		public static async Task<bool> ConnectedMsg(this Page page)
		{
			if (page != null)
			{
				if (!await App.Api.IsConnected())
				{
					ShowConnectionMsg(page);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Shows one error toast for 8 seconds through the toast plugin resolved from
		/// DependencyService; a null page shows nothing. The page serves only as that guard, and
		/// the toast is not attached to it. On Android the text is chosen from device state,
		/// checked in this order: airplane mode, then a Wi-Fi connection, else the generic text. A
		/// device in airplane mode with Wi-Fi on therefore gets the airplane message. Every other
		/// platform gets the generic text.
		/// </summary>
		public static async Task ShowConnectionMsg(this Page page)
		{
			if (page != null)
			{
				// The notificator is resolved on every call rather than cached.
				var toastNotification = DependencyService.Get<Plugin.Toasts.IToastNotificator>();

				if (App.IsAndroid)
				{
					if (App.DeviceInfo.IsAirplaneModeEnabled()) await toastNotification.Notify(Plugin.Toasts.ToastNotificationType.Error, "Network Error", "Network Error. It looks like you're in Airplane mode. Please disable this mode and try again", TimeSpan.FromSeconds(8));
					else if (App.Api.HasWifi()) await toastNotification.Notify(Plugin.Toasts.ToastNotificationType.Error, "Network Error", "Network Error. It looks like your WiFi connection has restricted access. Please disable WiFi or switch to a more reliable WiFi.", TimeSpan.FromSeconds(8));
					else await toastNotification.Notify(Plugin.Toasts.ToastNotificationType.Error, "Network Error", "Your device doesn't appear to have connection to the Internet. If you are trying to use WiFi, please check that you are properly authenticated with the network and try toggling WiFi off and then on again. Otherwise, please check your cellular connection and try again.", TimeSpan.FromSeconds(8));
				}
				else
				{
					await toastNotification.Notify(Plugin.Toasts.ToastNotificationType.Error, "Network Error", "Your device doesn't appear to have connection to the Internet. If you are trying to use WiFi, please check that you are properly authenticated with the network and try toggling WiFi off and then on again. Otherwise, please check your cellular connection and try again.", TimeSpan.FromSeconds(8));
				}
			}
		}

		/// <summary>
		/// Passes the four channel values through unchanged in R, G, B, A order; no scaling or
		/// conversion is applied here.
		/// </summary>
		public static NGraphics.Color ToNGraphicsColor(this Color color)
		{
			return new NGraphics.Color(color.R, color.G, color.B, color.A);
		}

		/// <summary>
		/// Puts a page into its waiting state. On Android only page.IsBusy is set, and nothing else
		/// changes. On other platforms the device helper's busy indicator is switched on (skipped
		/// when App.DeviceInfo is null), the page drops to half opacity, and a spinner is placed in
		/// the page's top StackLayout. Each step is undone by NotBusy, which uses the same layout
		/// search.
		/// </summary>
		public static void Busy(this Page page)
		{
			if (page == null)
				return;

			if (App.IsAndroid)
				page.IsBusy = true;
			else
				App.DeviceInfo?.SetBusyIndicator(true);

			if (App.IsAndroid)
				return;

			// Opacity is set before the layout search, so a page that is not a ContentPage, or has
			// no StackLayout, is still dimmed even though it gets no spinner.
			page.Opacity = 0.5;

			try
			{
				// The spinner slot is normally the first child. It becomes the second child when
				// the first is a ProgressBar, so a progress bar at the top stays above the
				// spinner.
				var indicatorIndex = 0;
				var contentPage = page as ContentPage;
				if (contentPage == null)
					return;

				var stack = contentPage.Content as StackLayout;
				// The StackLayout is either the page content itself or the content of a top-level
				// ScrollView. The check compares exact types, so a subclass of ScrollView is not
				// unwrapped, and any other layout such as a Grid leaves stack null. If Content is
				// null, GetType throws and the empty catch ends the method with the page dimmed
				// but no spinner.
				if (contentPage.Content.GetType() == typeof(ScrollView))
					stack = (contentPage.Content as ScrollView).Content as StackLayout;

				if (stack != null && stack.Children.Count > 0)
				{
					// Example: children [ProgressBar, Label] give index 1, so the spinner goes
					// between them. If the ProgressBar is the only child, reading index 1 throws
					// and the catch swallows it.
					if (stack.Children[indicatorIndex].GetType() == typeof(ProgressBar))
						indicatorIndex = 1;

					// An ActivityIndicator already in the slot, such as one left by an earlier
					// Busy, is restarted and shown instead of adding a second one.
					var indicator = stack.Children[indicatorIndex] as ActivityIndicator;
					if (indicator != null)
					{
						indicator.IsRunning = true;
						indicator.IsVisible = true;
					}
					else
					{
						// Otherwise a new 40-unit-high DarkGrey spinner is inserted at the slot,
						// and the existing children move down one place.
						indicator = new ActivityIndicator
						{
							IsRunning = true,
							HeightRequest = 40,
							Color = DarkGrey,
						};
						stack.Children.Insert(indicatorIndex, indicator);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reverses Busy with the same platform split and the same StackLayout and ProgressBar
		/// search. Both methods must change together if the page layout rules change. On
		/// non-Android platforms it restores full opacity and switches off the device indicator. As
		/// in Busy, a null Content or an out-of-range slot is swallowed by the catch.
		/// </summary>
		public static void NotBusy(this Page page)
		{
			if (page == null)
				return;

			if (App.IsAndroid)
				page.IsBusy = false;
			else
				App.DeviceInfo?.SetBusyIndicator(false);

			if (App.IsAndroid)
				return;

			page.Opacity = 1;

			try
			{
				var indicatorIndex = 0;
				var contentPage = page as ContentPage;
				if (contentPage == null)
					return;

				var stack = contentPage.Content as StackLayout;
				if (contentPage.Content.GetType() == typeof(ScrollView))
					stack = (contentPage.Content as ScrollView).Content as StackLayout;

				if (stack != null && stack.Children.Count > 0)
				{
					if (stack.Children[indicatorIndex].GetType() == typeof(ProgressBar))
						indicatorIndex = 1;

					// Any ActivityIndicator in the slot is stopped and removed, including one the
					// page declared itself rather than one Busy inserted. Removing it instead of
					// only hiding it means the next Busy inserts a fresh spinner. A second NotBusy
					// removes nothing unless another ActivityIndicator now sits in the slot.
					var indicator = stack.Children[indicatorIndex] as ActivityIndicator;
					if (indicator != null)
					{
						indicator.IsRunning = false;
						indicator.IsVisible = false;
						stack.Children.RemoveAt(indicatorIndex);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads back what a Style sets for one property. It returns defaultValue when style or
		/// property is null, when Setters fails the HasItems check, or when no setter targets the
		/// property. Only the first matching Setter counts and Triggers are ignored. For
		/// ButtonDefault, reading Button.BackgroundColorProperty gives Highlight even though a
		/// disabled button shows EntryBorderGrey.
		/// </summary>
		public static T GetStyleValue<T>(this Style style, BindableProperty property, T defaultValue = default(T))
		{
			if (style == null || property == null || !style.Setters.HasItems())
				return defaultValue;

			var setter = style.Setters.FirstOrDefault(x => x.Property == property);
			// The cast unboxes the stored object, so T must be its exact runtime type.
			// ButtonDefault's size was stored as int 21, so GetStyleValue<int> returns 21 while
			// GetStyleValue<double> throws InvalidCastException. LabelLarge's size came from
			// FontSize.Large and reads back as double 17.
			if (setter != null)
				return (T)setter.Value;

			return defaultValue;
		}

		/// <summary>
		/// Turns an HTML fragment into a complete document for a web view. Input rejected by
		/// Utilities.IsValid yields an empty string, not an empty document. Image tags are
		/// rewritten first by one of three helpers. The text then goes into a body with no margin
		/// or padding, a font stack and left alignment, on a background that is white on Android
		/// and transparent elsewhere. The head defines ImgError, which the scaled and placeholder
		/// rewrites call from onerror; the single-image preview does not use it.
		/// </summary>
		public static string FormatAsHtml(string text, bool shouldScaleImages = false)
		{
			if (!Utilities.IsValid(text))
				return string.Empty;

			// CSS font list for the body; the web view uses the first family it has.
			var fontFamily = "'Avenir', 'AvenirNext-Regular', 'Roboto', 'Helvetica', 'Arial', 'Sans Serif'";
			// Each match is one img tag with a quoted src, and group 1 holds the src value. The
			// lazy quantifiers stop at the first closing quote and at the first '>' after it.
			// IgnoreCase also matches <IMG SRC=...>, and Singleline lets a tag span lines.
			// Example: <img alt="x" src='a.png' width="10"> gives group 1 = a.png. Tags with an
			// unquoted src are not matched and stay as they are.
			var images = Regex.Matches(text, "<img.+?src=[\"'](.+?)[\"'].*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			var wrapInContainer = true;
			// Falls back to a DependencyService lookup when App.DeviceInfo is not set. The result
			// may still be null, and the null checks below allow for that.
			var deviceInfo = App.DeviceInfo ?? DependencyService.Get<IDeviceInfoHelper>();

			// Branch choice, by example. One image with preview supported (or no device helper)
			// and scaling off gives the single-image preview and drops the wrapping div.
			// shouldScaleImages true scales every image to the view width. Anything else, meaning
			// zero images, two or more, or preview unsupported, leaves each tag as it is apart
			// from an added error handler.
			if (images != null && images.Count == 1 && (deviceInfo == null || deviceInfo.IsWebImagePreviewSupported()) && !shouldScaleImages)
			{
				text = FormatSingleImage(text, images[0]);
				wrapInContainer = false;
			}
			else if (images != null && shouldScaleImages)
			{
				// Each Replace runs over the whole text, so identical tags are all rewritten on
				// the first pass. A later match of the same tag then finds nothing left to
				// replace.
				foreach (Match image in images)
					text = FormatScaledImage(text, image);
			}
			else
			{
				foreach (Match image in images)
					text = FormatImageWithPlaceHolder(text, image);
			}

			var html = new StringBuilder();
			html.AppendLine("<!DOCTYPE html>");
			html.AppendLine("<html>");
			html.AppendLine("<head>");
			html.AppendLine("<script type=\"text/javascript\">function ImgError(source){\nsource.src = \"file://" + deviceInfo?.GetBundlePath() + "/description_image_placeholder.png\";\nsource.onerror = \"\";\nsource.style.maxWidth=\"100%\"; source.style.height=\"auto\";\nreturn true;\n}</script>");
			html.AppendLine("</head>");
			html.Append("<body style=\"");
			html.Append("margin: 0; ");
			html.Append("padding: 0; ");
			// Android gets an opaque white body. Other platforms get a transparent one, so
			// whatever lies behind the web view shows through.
			if (App.IsAndroid)
				html.Append("background-color: #FFFFFF !important;; ");
			else
				html.Append("background-color: transparent !important;; ");
			html.Append("text-align: left; ");
			html.Append("color: #" + Black + " !important; ");
			html.Append("font-size: 1em !important; ");
			html.Append("font-family: " + fontFamily + " !important; ");
			html.Append("\">");

			// The wrapper div centres the content and caps it at the view width. Wider content
			// such as a table scrolls horizontally inside it instead of widening the page. The
			// single-image preview skips it.
			if (wrapInContainer)
				html.AppendLine("<div style=\"max-width: 100%; margin-left: auto; margin-right: auto; overflow-x: auto;\"><p>");

			html.AppendLine("");
			// The rewritten fragment is inserted as is, with no escaping, so any markup in it is
			// rendered as HTML.
			html.AppendLine(text);
			html.AppendLine("");

			if (wrapInContainer)
				html.AppendLine("</p></div>");

			html.AppendLine("</body>");
			html.AppendLine("</html>");

			return html.ToString();
		}

		/// <summary>
		/// Inserts onerror="ImgError(this);" just before the tag's last '&gt;' and keeps every
		/// other attribute. Example: &lt;img src="a.png" alt=""&gt; becomes &lt;img src="a.png"
		/// alt="" onerror="ImgError(this);"&gt;. Every identical copy of that tag in the text
		/// changes too.
		/// </summary>
		private static string FormatImageWithPlaceHolder(string text, Match image)
		{
			var result = text;
			if (image != null && image.Value != null)
			{
				var imageTag = image.Value.Insert(image.Value.LastIndexOf('>'), " onerror=\"ImgError(this);\"");
				result = text.Replace(image.Value, imageTag);
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the tag from its src alone, so other attributes such as alt, width or class are
		/// dropped. It adds max-width:100% with height:auto, so the image shrinks to the view while
		/// keeping its aspect ratio, plus the ImgError handler. Example: &lt;img width="900"
		/// src="b.jpg"&gt; becomes &lt;img src="b.jpg" style="max-width:100%; height:auto;"
		/// onerror="ImgError(this);"&gt;.
		/// </summary>
		private static string FormatScaledImage(string text, Match image)
		{
			var result = text;
			if (image != null)
			{
				var source = image.Groups[1].Value;
				if (!string.IsNullOrEmpty(source))
					result = text.Replace(image.Value, "<img src=\"" + source + "\" style=\"max-width:100%; height:auto;\" onerror=\"ImgError(this);\">");
			}
			return result;
		}

		/// <summary>
		/// Replaces the one image with a full-size copy plus a navigator. The navigator is a
		/// thumbnail fixed near the bottom left of the window, with a translucent overlay box
		/// marking which part of the wide image is in view. The elements use fixed ids, so the
		/// markup supports one preview per page, which fits the caller's exactly-one-image check.
		/// Other attributes of the original tag are dropped, and no ImgError handler is attached.
		/// </summary>
		private static string FormatSingleImage(string text, Match image)
		{
			var result = text;
			if (image == null)
				return result;

			var source = image.Groups[1].Value;
			if (string.IsNullOrEmpty(source))
				return result;

			var preview = new StringBuilder();
			// The main image keeps its natural size, so an image wider than the view makes the
			// page scroll sideways. That horizontal scroll is what moves the overlay.
			preview.AppendLine("<img class=\"outer\" id=\"foo\" src=\"" + source + "\">");
			// Fixed 10px from the left edge; the script later sets bottom to 0, which pins the
			// navigator to the bottom of the window.
			preview.AppendLine("<div class=\"inner\" id=\"inner\" style=\"position:fixed; left:10px;\">");
			preview.AppendLine("<img id=\"thumbnail\" src=\"" + source + "\" style=\"border-width:5px; border-radius:10px; border-color:black; border-style:solid;\">");
			// The overlay starts at 100x46. The script resizes it to the thumbnail's height and to
			// the visible fraction of the thumbnail's width.
			preview.AppendLine("<span class=\"overlay\" id=\"overlay\" style=\"position:absolute; width:100px; height:46px; top: 2px; left: 1px; background-color: rgba(0, 0, 0, 0.4); content: ' '; z-index: 100; border-radius:10px; border-style:solid; border-color:white; border-width:3px;\"></span>");
			preview.AppendLine("</div>");
			// The sizing below runs only once the main image reports complete. If the image has
			// not loaded when window.onload fires, nothing is sized until the first scroll or
			// resize. While the image fits the window, sizeSet stays false and every event repeats
			// the fit check.
			preview.AppendLine("");
			// First phase: when the image fits the window the navigator is hidden. Otherwise the
			// navigator is shown and the thumbnail width is set to min(image width / 4, 150), with
			// height in proportion. The main image gets that height plus 5px of bottom margin so
			// the thumbnail does not cover it. Later events set the overlay width to min(window /
			// image width × thumbnail width, thumbnail width) and shift it with scrollX. Example:
			// image 1200, window 400 gives thumbnail 150 and overlay 50; at scrollX 300 the left
			// is 300 × 50/400 + 1 = 38.5px.
			preview.Append("<script type=\"text/javascript\">\nwindow.onload = function () {\nvar sizeSet = false;\nvar thumnailWidth = 0;\nvar mainImageWidth = 0;\n\nvar onscrollandresize = function(e) {\n\tvar mainImage = document.getElementById(\"foo\");\n\tif(mainImage.complete && !sizeSet) {\nvar inner = document.getElementById(\"inner\");\nif (mainImage.width <= window.innerWidth) {\n \t\tinner.style.display = \"none\";\n    return;\n  } else {\n \t\tinner.style.display = \"block\";\n  }\n  var ratio = mainImage.height/mainImage.width;\n  inner.width = Math.min(mainImage.width/4, 150);\n  \n  inner.height = inner.width*ratio;\n  inner.style.bottom = 0;\nmainImage.style.marginBottom = inner.height + 5 + \"px\";document.getElementById(\"overlay\").style.height = inner.height + \"px\";\n  document.getElementById(\"thumbnail\").height = inner.height;\n  document.getElementById(\"thumbnail\").width = inner.width;\n  thumbnailWidth = inner.width;\n  mainImageWidth = mainImage.width;\n  sizeSet = true;\n  } else if (sizeSet) {\n  \nvar w = Math.min((window.innerWidth/mainImageWidth)*thumbnailWidth, thumbnailWidth);\ndocument.getElementById(\"overlay\").style.width = w + \"px\";\n  \ndocument.getElementById(\"overlay\").style.left = window.scrollX * (w / window.innerWidth) + 1 + \"px\";\n    }\n};\n\nwindow.addEventListener(\"scroll\", onscrollandresize, false);\nwindow.onresize=onscrollandresize;\n\nonscrollandresize();\n}; \n</script>");

			// Every copy of the matched tag is replaced by the whole preview block, script
			// included.
			return text.Replace(image.Value, preview.ToString());
		}

		#endregion

		#region Colors

		/// <summary>
		/// Palette entries given as six-digit hex carry no alpha, so they are opaque; the FromRgb
		/// entries take 0-255 channels. Some entries share a value: Green equals Highlight, and
		/// LightGrey equals BackgroundGrey. These are separate fields, so a style using one does
		/// not follow edits to the other. DarkGrey is also the color of Busy's spinner.
		/// </summary>
		public static readonly Color Black = Color.FromHex("000000"),
		                             White = Color.FromHex("FFFFFF"),
		                             Highlight = Color.FromHex("3497DA"),
		                             Green = Color.FromHex("3497DA"),
		                             DarkGreen = Color.FromHex("1a4b6d"),
		                             NotificationColor = Color.FromHex("246998"),
		                             UnusualGreen = Color.FromHex("2e87c4"),
		                             Red = Color.FromHex("943C45"),
		                             Orange = Color.FromHex("B2492E"),
		                             MessageSent = Color.FromRgb(201, 220, 242),
		                             LightBackground = Color.FromHex("ddf1fe"),
                                     Yellow = Color.FromHex("c4d451"),
                                     RecordRed = Color.FromHex("ff2929"),
		                             BlueGrey = Color.FromHex("53585F"),
                                     LightBlueGrey = Color.FromHex("85929c"),
		                             Grey = Color.FromHex("333333"),
	                                 LightBlack = Color.FromHex("5e5e5e"),
									 DarkGrey = Color.FromHex("424242"),
                                     PlaceholderGrey = Color.FromHex("999999"),
                                     LightGrey = Color.FromHex("F4F4F4"),
		                             BackgroundGrey = Color.FromHex("F4F4F4"),
		                             BorderGrey = Color.FromHex("EBEBEB"),
		                             EntryBorderGrey = Color.FromHex("d6d6d6"),
		                             MessageReceived = Color.FromRgb(222, 222, 222),
                                     MessageTextGrey = Color.FromRgb(65, 65, 65),
                                     OffWhite = Color.FromRgb(246, 246, 246),
                                     OffYellow = Color.FromHex("f8f2b5");

        #endregion

        #region Fonts

        /// <summary>
        /// Per-platform family names, chosen once at type initialization through App.OnPlatform;
        /// uwp gets null. On Android, Regular, Bold and DemiBold all map to the same family, and
        /// the four condensed names to one condensed family. There, only a style's FontAttributes
        /// setting makes text bold. FontRegularItalic is the one Android name with its own italic
        /// family.
        /// </summary>
        public readonly static string
		FontRegular = App.OnPlatform<string>(ios: "AvenirNext-Regular", android: "sans-serif", uwp: null),
		FontRegularBold = App.OnPlatform<string>(ios: "AvenirNext-Bold", android: "sans-serif", uwp: null),
		FontRegularItalic = App.OnPlatform<string>(ios: "AvenirNext-Italic", android: "sans-serif-italic", uwp: null),
		FontRegularDemiBold = App.OnPlatform<string>(ios: "AvenirNext-DemiBold", android: "sans-serif", uwp: null),
		FontCondensed = App.OnPlatform<string>(ios: "AvenirNextCondensed-Regular", android: "sans-serif-condensed", uwp: null),
		FontCondensedMedium = App.OnPlatform<string>(ios: "AvenirNextCondensed-Medium", android: "sans-serif-condensed", uwp: null),
		FontCondensedBold = App.OnPlatform<string>(ios: "AvenirNextCondensed-Bold", android: "sans-serif-condensed", uwp: null),
		FontCondensedDemiBold = App.OnPlatform<string>(ios: "AvenirNextCondensed-DemiBold", android: "sans-serif-condensed", uwp: null);

		/// <summary>
		/// Size scale used by the generic label styles near the end of Styles. The fields are
		/// mutable doubles, but each Setter boxes its value when Styles is initialized. Assigning a
		/// new size afterwards therefore changes only code that reads FontSize directly.
		/// </summary>
		public static class FontSize
		{
			public static double Small = 12,
			Medium = 14,
			Large = 17,
			ExtraLarge = 22;
		}

		#endregion

		#region Styles

		/// <summary>
		/// Prebuilt Xamarin.Forms styles, one static field per look. Each is built once, when the
		/// class is first used, from UI's colors and fonts, and the same instance is shared by
		/// every control it is applied to. Sizes are stored as int literals, float literals or
		/// FontSize doubles, which matters to GetStyleValue's exact-type cast. A control's own
		/// explicit value for a property takes precedence over the style's.
		/// </summary>
		public class Styles
		{
			/// <summary>
			/// Primary filled button: Highlight background, white bold condensed text at 21, square
			/// corners.
			/// </summary>
			public static readonly Style ButtonDefault = new Style(typeof(Button))
				{
					Setters = 
					{ 
						new Setter(){ Property = Button.BackgroundColorProperty, Value = Highlight }, 
						new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
						new Setter(){ Property = Button.TextColorProperty, Value = White },
						new Setter(){ Property = Button.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter(){ Property = Button.FontSizeProperty, Value = 21 },
						new Setter(){ Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
					},
					Triggers =
					{
						new Trigger(typeof(Button))
						{
							// While IsEnabled is false the background becomes EntryBorderGrey.
							// When the button is enabled again, the trigger's setters are undone
							// and Highlight returns; the text stays white either way.
							Property = Button.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter(){ Property = Button.BackgroundColorProperty, Value = EntryBorderGrey },
								new Setter(){ Property = Button.TextColorProperty, Value = White },
							}
						}
					}
				};

			/// <summary>
			/// Same colors and disabled trigger as ButtonDefault, but with 10-point text and a
			/// 35-unit height request, the same height as ButtonSmall.
			/// </summary>
			public static readonly Style ButtonDefaultSmall = new Style(typeof(Button))
			{
				Setters = 
				{ 
					new Setter(){ Property = Button.BackgroundColorProperty, Value = Highlight }, 
					new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
					new Setter(){ Property = Button.TextColorProperty, Value = White },
					new Setter(){ Property = Button.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter(){ Property = Button.FontSizeProperty, Value = 10 },
					new Setter(){ Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
					new Setter(){ Property = Button.HeightRequestProperty, Value = 35 },
				},
				Triggers =
				{
					new Trigger(typeof(Button))
					{
						// Same disabled greying as ButtonDefault.
						Property = Button.IsEnabledProperty,
						Value = false,
						Setters = {
							new Setter(){ Property = Button.BackgroundColorProperty, Value = EntryBorderGrey },
							new Setter(){ Property = Button.TextColorProperty, Value = White },
						}
					}
				}
			};

			/// <summary>
			/// ButtonDefault with text raised to 25; it sets no height request.
			/// </summary>
			public static readonly Style ButtonLargeText = new Style(typeof(Button))
			{
				Setters = 
				{ 
					new Setter(){ Property = Button.BackgroundColorProperty, Value = Highlight }, 
					new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
					new Setter(){ Property = Button.TextColorProperty, Value = White },
					new Setter(){ Property = Button.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter(){ Property = Button.FontSizeProperty, Value = 25 },
					new Setter(){ Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
				},
					Triggers =
					{
						new Trigger(typeof(Button))
						{
							// Disabled look identical to the other filled buttons.
							Property = Button.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter(){ Property = Button.BackgroundColorProperty, Value = EntryBorderGrey },
								new Setter(){ Property = Button.TextColorProperty, Value = White },
							}
						}
					}
			};

			/// <summary>
			/// Reverse of ButtonDefault: white background with Highlight text, in the regular (not
			/// condensed) family at 13. It has no disabled trigger, so a disabled inverted button
			/// keeps these colors.
			/// </summary>
			public static readonly Style ButtonInverted = new Style(typeof(Button))
			{
				Setters = 
				{ 
					new Setter(){ Property = Button.BackgroundColorProperty, Value = White }, 
					new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
					new Setter(){ Property = Button.TextColorProperty, Value = Highlight },
					new Setter(){ Property = Button.FontFamilyProperty, Value = FontRegular },
					new Setter(){ Property = Button.FontSizeProperty, Value = 13 },
					new Setter(){ Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// Outlined secondary button: white fill, 1-unit LightBlack border and text, condensed
			/// at 10 and 35 high. It is not bold and has no disabled trigger.
			/// </summary>
			public static readonly Style ButtonSmall = new Style(typeof(Button))
			{
				Setters = 
				{ 
					new Setter(){ Property = Button.BackgroundColorProperty, Value = White }, 
					new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
					new Setter(){ Property = Button.TextColorProperty, Value = LightBlack },
					new Setter(){ Property = Button.FontFamilyProperty, Value = FontCondensed },
					new Setter(){ Property = Button.FontSizeProperty, Value = 10 },
					new Setter(){ Property = Button.BorderColorProperty, Value = LightBlack },
					new Setter(){ Property = Button.BorderWidthProperty, Value = 1 },
					new Setter(){ Property = Button.HeightRequestProperty, Value = 35 },
				}
			};

			/// <summary>
			/// Outlined like ButtonSmall, but on an OffWhite fill with bold regular text at 13 and
			/// no height request. It shares the OffWhite fill with PickerRegistration.
			/// </summary>
			public static readonly Style ButtonRegistration = new Style(typeof(Button))
			{
				Setters = 
				{ 
					new Setter(){ Property = Button.BackgroundColorProperty, Value = OffWhite }, 
					new Setter(){ Property = Button.BorderRadiusProperty, Value = 0 },
					new Setter(){ Property = Button.TextColorProperty, Value = LightBlack },
					new Setter(){ Property = Button.FontFamilyProperty, Value = FontRegular },
					new Setter(){ Property = Button.FontSizeProperty, Value = 13 },
					new Setter(){ Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
					new Setter(){ Property = Button.BorderColorProperty, Value = LightBlack },
					new Setter(){ Property = Button.BorderWidthProperty, Value = 1 },
				}
			};

			/// <summary>
			/// Baseline body label: black regular text at 14 with no bold attribute.
			/// LabelProjectSubTitleA has exactly the same setters.
			/// </summary>
			public static readonly Style LabelDefault = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
					}
				};

			/// <summary>
			/// White demibold at 16; SubLabelPan below is the same look at 12.
			/// </summary>
			public static readonly Style LabelPan = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = White },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 16 },
				}
			};

			public static readonly Style SubLabelPan = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = White },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 12 },
				}
			};

			/// <summary>
			/// Highlight condensed demibold bold title at 18. LabelSurveyBlockA is the same look
			/// with centring added.
			/// </summary>
			public static readonly Style LabelSurveyTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// HorizontalOptions Center positions the label in the middle of its parent. This is
			/// the only difference from LabelSurveyTitle.
			/// </summary>
			public static readonly Style LabelSurveyBlockA = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.Center },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black, centered variant at 20 in the regular bold family.
			/// </summary>
			public static readonly Style LabelSurveyBlockB = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 20 },
						new Setter() { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.Center },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// LabelSurveyBlockA at 17 instead of 18.
			/// </summary>
			public static readonly Style LabelSurveyBlockC = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = Highlight },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 17 },
					new Setter() { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.Center },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// Single-line title: TailTruncation ends overflowing text with an ellipsis instead of
			/// wrapping. LabelHistoryA has identical setters.
			/// </summary>
			public static readonly Style LabelPlaceName = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = Highlight },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 18 },
					new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// LabelPlaceName at 16.
			/// </summary>
			public static readonly Style LabelPlaceReward = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = Highlight },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 16 },
					new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// Black version of LabelPlaceName at 14.
			/// </summary>
			public static readonly Style LabelSmallPlaceName = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = Black },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 14 },
					new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// LabelDefault plus tail truncation, so a long line stays on one line.
			/// LabelSectionDescription and LabelHistoryB have identical setters.
			/// </summary>
			public static readonly Style LabelPlaceAddress = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
					}
				};

			/// <summary>
			/// Bold black at 12, truncated; LabelOfferTime is the same at 14.
			/// </summary>
			public static readonly Style LabelPlaceTime = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 12 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelOfferTime = new Style(typeof(Label))
				{
					Setters =
					{
                        new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// StartAndExpand lets the label take spare width in a horizontal layout while its
			/// content stays at the start.
			/// </summary>
			public static readonly Style LabelPlaceStatus = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Uses Green, which has the same value as Highlight, at 20 with truncation.
			/// </summary>
			public static readonly Style LabelSectionTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Green },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 20 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Highlight condensed bold at 16, truncated. PlaceDetailTitle is the only other style
			/// using the condensed bold family.
			/// </summary>
			public static readonly Style LabelEmptyPageTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black regular at 12; it sets no line break mode, so it wraps by default.
			/// </summary>
			public static readonly Style LabelEmptyPageText = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Label.FontSizeProperty, Value = 12 },
					}
				};

			public static readonly Style LabelSectionDescription = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
					}
				};

			/// <summary>
			/// DarkGrey condensed demibold at 12, bold.
			/// </summary>
			public static readonly Style LabelSectionSub = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = DarkGrey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 12 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black demibold bold at 15, wrapping because no line break mode is set.
			/// </summary>
			public static readonly Style LabelQuestionText = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Like LabelPlaceName, but in the regular bold family instead of condensed demibold.
			/// </summary>
			public static readonly Style LabelProjectTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// The Invert label styles all use white text and differ in family and truncation; this
			/// one is plain condensed at 16, truncated.
			/// </summary>
			public static readonly Style LabelInvertTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Regular bold family with no truncation, so long titles wrap.
			/// </summary>
			public static readonly Style LabelInvertTitleBold = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Condensed demibold at 16, truncated.
			/// </summary>
			public static readonly Style LabelInvertSubtitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelProjectSubTitleA = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
					}
				};

			/// <summary>
			/// Black demibold bold at 14. LabelProfileSubtitle has identical setters.
			/// </summary>
			public static readonly Style LabelProjectSubTitleB = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelHistoryA = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// LabelPlaceName at 14.
			/// </summary>
			public static readonly Style LabelSmallHighlight = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelHistoryB = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular},
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation }
					}
				};

			/// <summary>
			/// Black condensed at 18, not bold, truncated.
			/// </summary>
			public static readonly Style LabelUploadName = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation }
					}
				};

			/// <summary>
			/// Highlight condensed demibold bold at 17, wrapping.
			/// </summary>
			public static readonly Style LabelProfileTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Highlight },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 17 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelProfileSubtitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black demibold at 16 with no FontAttributes. On Android DemiBold maps to the plain
			/// family, so the text shows at regular weight there.
			/// </summary>
			public static readonly Style LabelProfile = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.TextColorProperty, Value = Black },
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = 16 },
				}
			};

			/// <summary>
			/// Black condensed demibold bold at 20.
			/// </summary>
			public static readonly Style MenuTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 20 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// MenuSubTitle and MenuItem have identical setters: black demibold bold at 13.
			/// </summary>
			public static readonly Style MenuSubTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 13 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style MenuItem = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 13 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// The only style using FontRegularItalic; it also sets FontAttributes.Italic.
			/// </summary>
			public static readonly Style LabelItalicized = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularItalic },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic },
					}
				};

			public static readonly Style LabelBoldMedium = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// LabelSmallPlaceName without truncation.
			/// </summary>
			public static readonly Style LabelCondensedDemiBold = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Borderless entry: CustomEntry's HasBorder set false, black regular text at 15 and a
			/// PlaceholderGrey hint.
			/// </summary>
			public static readonly Style EntryDefault = new Style(typeof(Entry))
				{
					Setters =
					{
						new Setter() { Property = Entry.TextColorProperty, Value = Black },
						new Setter() { Property = CustomEntry.HasBorderProperty, Value = false },
						new Setter() { Property = Entry.FontFamilyProperty, Value = FontRegular },
						new Setter() { Property = Entry.FontSizeProperty, Value = 15 },
						new Setter() { Property = Entry.PlaceholderColorProperty, Value = PlaceholderGrey },
					},
					Triggers =
					{
						new Trigger(typeof(CustomEntry))
						{
							// While disabled, text turns LightBlack on a BorderGrey fill. Both
							// revert when the entry is enabled again, and no explicit enabled
							// trigger is needed.
							Property = Entry.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Entry.TextColorProperty, Value = LightBlack },
								new Setter() { Property = Entry.BackgroundColorProperty, Value = BorderGrey },
							}
						}
					}
				};

			/// <summary>
			/// Bordered entry with LightBlack condensed demibold bold text at 18.
			/// </summary>
			public static readonly Style EntryLogin = new Style(typeof(Entry))
				{
					Setters =
					{
						new Setter() { Property = Entry.TextColorProperty, Value = LightBlack },
						new Setter() { Property = CustomEntry.HasBorderProperty, Value = true },
						new Setter() { Property = Entry.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Entry.FontSizeProperty, Value = 18f },
						new Setter() { Property = Entry.FontAttributesProperty, Value = FontAttributes.Bold },
						new Setter() { Property = Entry.PlaceholderColorProperty, Value = PlaceholderGrey },
					},
					Triggers =
					{
						new Trigger(typeof(CustomEntry))
						{
							// Disabled gives DarkGrey text on BorderGrey. The second trigger also
							// acts while enabled and sets an OffWhite background that the base
							// setters never provide, so an enabled login entry is OffWhite, not
							// the default background.
							Property = Entry.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Entry.TextColorProperty, Value = DarkGrey },
								new Setter() { Property = Entry.BackgroundColorProperty, Value = BorderGrey },
							}
						},
						new Trigger(typeof(CustomEntry))
						{
							Property = Entry.IsEnabledProperty,
							Value = true,
							Setters = {
								new Setter() { Property = Entry.TextColorProperty, Value = LightBlack },
								new Setter() { Property = Entry.BackgroundColorProperty, Value = OffWhite },
							}
						}
					}
				};

			/// <summary>
			/// The placeholder uses EntryBorderGrey, lighter than the PlaceholderGrey of the other
			/// entries, and text is 20. It sets no HasBorder value.
			/// </summary>
			public static readonly Style EntryRegistration = new Style(typeof(Entry))
				{
					Setters =
					{
						new Setter() { Property = Entry.TextColorProperty, Value = LightBlack },
						new Setter() { Property = Entry.PlaceholderColorProperty, Value = EntryBorderGrey },
						new Setter() { Property = Entry.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Entry.FontSizeProperty, Value = 20f },
						new Setter() { Property = Entry.FontAttributesProperty, Value = FontAttributes.Bold },
					},
					Triggers =
					{
						new Trigger(typeof(CustomEntry))
						{
							// Disabled fades the whole entry to half opacity instead of recoloring
							// it; the enabled trigger restores full opacity.
							Property = Entry.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Entry.OpacityProperty, Value = 0.5f },
							}
						},
						new Trigger(typeof(CustomEntry))
						{
							Property = Entry.IsEnabledProperty,
							Value = true,
							Setters = {
								new Setter() { Property = Entry.OpacityProperty, Value = 1.0f },
							}
						}
					}
				};

			/// <summary>
			/// Picker 40 units high on white.
			/// </summary>
			public static readonly Style PickerLogin = new Style(typeof(Picker))
				{
					Setters =
					{
						new Setter() { Property = Picker.HeightRequestProperty, Value = 40 },
						new Setter() { Property = Picker.BackgroundColorProperty, Value = White},
					},
					Triggers =
					{
						new Trigger(typeof(Picker))
						{
							// Disabled swaps to BorderGrey; the enabled trigger sets White, the
							// same value as the base setter.
							Property = Picker.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Picker.BackgroundColorProperty, Value = BorderGrey },
							}
						},
						new Trigger(typeof(Picker))
						{
							Property = Picker.IsEnabledProperty,
							Value = true,
							Setters = {
								new Setter() { Property = Picker.BackgroundColorProperty, Value = White},
							}
						}
					}
				};

			/// <summary>
			/// Shares LightBlack text with EntryRegistration and sits on an OffWhite fill.
			/// </summary>
			public static readonly Style PickerRegistration = new Style(typeof(Picker))
				{
					Setters =
					{
						new Setter() { Property = Picker.TextColorProperty, Value = LightBlack },
						new Setter() { Property = Picker.BackgroundColorProperty, Value = OffWhite},
					},
					Triggers =
					{
						new Trigger(typeof(Picker))
						{
							// Disabled BorderGrey, back to OffWhite when enabled.
							Property = Picker.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Picker.BackgroundColorProperty, Value = BorderGrey },
							}
						},
						new Trigger(typeof(Picker))
						{
							Property = Picker.IsEnabledProperty,
							Value = true,
							Setters = {
								new Setter() { Property = Picker.BackgroundColorProperty, Value = OffWhite},
							}
						}
					}
				};

			/// <summary>
			/// Editor on a white background.
			/// </summary>
			public static readonly Style EditorDefault = new Style(typeof(Editor))
				{
					Setters =
					{
						new Setter() { Property = Editor.BackgroundColorProperty, Value = White},
					},
					Triggers =
					{
						new Trigger(typeof(CustomEditor))
						{
							// While disabled, the editor shows DarkGrey text on BorderGrey, and
							// both revert when it is enabled again.
							Property = CustomEditor.IsEnabledProperty,
							Value = false,
							Setters = {
								new Setter() { Property = Entry.TextColorProperty, Value = DarkGrey },
								new Setter() { Property = CustomEditor.BackgroundColorProperty, Value = BorderGrey },
							}
						}
					}
				};

            /// <summary>
            /// Section header: DarkGrey condensed demibold bold at 15. CenterAndExpand centres it
            /// vertically in a taller row.
            /// </summary>
            public static readonly Style TableSection = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = DarkGrey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.VerticalOptionsProperty, Value = LayoutOptions.CenterAndExpand },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// TableSection at 13.
			/// </summary>
			public static readonly Style TableSectionTimer = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = DarkGrey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 13 },
						new Setter() { Property = Label.VerticalOptionsProperty, Value = LayoutOptions.CenterAndExpand },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

            /// <summary>
            /// Makes a BoxView a 1-unit vertical divider: fixed width, FillAndExpand height. The H
            /// variants use a 1-unit height and fill the width instead. The three shades are
            /// EntryBorderGrey here, BorderGrey for Light and PlaceholderGrey for Dark.
            /// </summary>
            public static readonly Style BorderV = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = EntryBorderGrey },
						new Setter() { Property = BoxView.WidthRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			/// <summary>
			/// Horizontal counterpart of BorderV.
			/// </summary>
			public static readonly Style BorderH = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = EntryBorderGrey },
						new Setter() { Property = BoxView.HeightRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			/// <summary>
			/// Lighter lines in BorderGrey.
			/// </summary>
			public static readonly Style BorderLightV = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = BorderGrey },
						new Setter() { Property = BoxView.WidthRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			public static readonly Style BorderLightH = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = BorderGrey },
						new Setter() { Property = BoxView.HeightRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			/// <summary>
			/// Darkest lines in PlaceholderGrey.
			/// </summary>
			public static readonly Style BorderDarkV = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = PlaceholderGrey },
						new Setter() { Property = BoxView.WidthRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			public static readonly Style BorderDarkH = new Style(typeof(BoxView))
				{
					Setters =
					{
						new Setter() { Property = BoxView.ColorProperty, Value = PlaceholderGrey },
						new Setter() { Property = BoxView.HeightRequestProperty, Value = 1 },
						new Setter() { Property = BoxView.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
					}
				};

			/// <summary>
			/// The payment and info labels mostly use the condensed medium family with
			/// FontAttributes set explicitly to None rather than left unset. InfoSectionDescription
			/// has the same setters as this one.
			/// </summary>
			public static readonly Style PaymentDailyLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Grey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// Grey at 20, one step above PaymentDailyLabel.
			/// </summary>
			public static readonly Style PaymentDailyAmountLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Grey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 20 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// HorizontalTextAlignment centres the text inside the label's own box.
			/// HorizontalOptions, by contrast, would position the box.
			/// </summary>
			public static readonly Style PaymentEarningsLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			/// <summary>
			/// UnusualGreen at 35, the largest size in this class, centered.
			/// </summary>
			public static readonly Style PaymentEarningsValueLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = UnusualGreen },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 35 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			/// <summary>
			/// UnusualGreen plain condensed at 24.
			/// </summary>
			public static readonly Style InfoHeaderLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = UnusualGreen },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 24 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			public static readonly Style InfoSectionDescription = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Grey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// White demibold at 14 with no bold attribute.
			/// </summary>
			public static readonly Style HistoryInvertTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold},
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// Black condensed medium at 18; PaymentPendingLabel is the same plus centering.
			/// </summary>
			public static readonly Style PaymentDetailValueLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// BlueGrey condensed medium at 15.
			/// </summary>
			public static readonly Style PaymentDetailDetailsLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = BlueGrey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// Grey condensed demibold bold at 14.
			/// </summary>
			public static readonly Style HistoryVisitStatusLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Grey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 14 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black condensed demibold at 16, bold and truncated.
			/// </summary>
			public static readonly Style PaymentStatusTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.LineBreakModeProperty, Value = LineBreakMode.TailTruncation },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Black condensed medium at 15; PaymentVisitsLabel is the same plus centering.
			/// </summary>
			public static readonly Style PaymentDetailMemoLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			public static readonly Style PaymentVisitsLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			public static readonly Style PaymentPendingLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			/// <summary>
			/// Black demibold at 13, not bold.
			/// </summary>
			public static readonly Style PaymentTotalPaidLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 13 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// DarkGrey condensed demibold at 17, centered.
			/// </summary>
			public static readonly Style PaymentBalanceLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = DarkGrey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 17 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			/// <summary>
			/// UnusualGreen condensed medium at 26, centered.
			/// </summary>
			public static readonly Style PaymentAmountsLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = UnusualGreen },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 26 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
						new Setter() { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
					}
				};

			/// <summary>
			/// Grey condensed medium at 15. PaymentHeaderSubtitleLabel below is black condensed
			/// demibold at 20.
			/// </summary>
			public static readonly Style PaymentHeaderTitleLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Grey },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			public static readonly Style PaymentHeaderSubtitleLabel = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 20 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// PlaceDetailInfoBold and PlaceDetailInfoRegular differ only in family, condensed
			/// demibold against plain condensed; both are black at 15.
			/// </summary>
			public static readonly Style PlaceDetailInfoBold = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedDemiBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			public static readonly Style PlaceDetailInfoRegular = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 15 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// Black plain condensed at 18; PlaceDetailAddressWhite is the white version at 16.
			/// </summary>
			public static readonly Style PlaceDetailAddress = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = Black },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 18 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			public static readonly Style PlaceDetailAddressWhite = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensed },
						new Setter() { Property = Label.FontSizeProperty, Value = 16 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// White condensed bold at 22 with FontAttributes None, so the weight comes from the
			/// family alone.
			/// </summary>
			public static readonly Style PlaceDetailTitle = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.TextColorProperty, Value = White },
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 22 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
					}
				};

			/// <summary>
			/// Generic condensed medium label at FontSize.Large. It sets no color, so the label's
			/// own or default text color applies.
			/// </summary>
			public static readonly Style LabelCondensedLarge = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Large },
					}
				};

			/// <summary>
			/// Uses the literal 20 rather than FontSize.ExtraLarge (22), so its stored size is an
			/// int while its neighbours store doubles.
			/// </summary>
			public static readonly Style LabelCondensedExtraLarge = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter() { Property = Label.FontSizeProperty, Value = 20 },
				}
			};

			public static readonly Style LabelCondensedMedium = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Medium },
				}
			};

			/// <summary>
			/// Demibold family plus the Bold attribute at FontSize.Medium; LabelBoldDemiLarge is
			/// the same at Large.
			/// </summary>
			public static readonly Style LabelBoldDemiMedium = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Medium },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			public static readonly Style LabelBoldDemiLarge = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularDemiBold },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Large },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			/// <summary>
			/// Condensed medium with the Bold attribute at FontSize.Medium; LabelBoldCondensedLarge
			/// is the same at Large.
			/// </summary>
			public static readonly Style LabelBoldCondensedMedium = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
						new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Medium },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			public static readonly Style LabelBoldCondensedLarge = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Large },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			public static readonly Style LabelCondensedSmall = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontCondensedMedium },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Small },
				}
			};

			/// <summary>
			/// Regular family scale: LabelSmall, LabelMedium, LabelLarge and LabelExtraLarge map to
			/// 12, 14, 17 and 22 through FontSize, with no color set.
			/// </summary>
			public static readonly Style LabelSmall = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Small },
				}
			};

			public static readonly Style LabelMedium = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Medium },
				}
			};

			public static readonly Style LabelLarge = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Large },
				}
			};

			public static readonly Style LabelExtraLarge = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegular },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.ExtraLarge },
				}
			};

			/// <summary>
			/// Regular bold family with the Bold attribute at FontSize.Small; the Large variant
			/// below uses 17.
			/// </summary>
			public static readonly Style LabelBoldSmall = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
					new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Small },
					new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
				}
			};

			public static readonly Style LabelBoldLarge = new Style(typeof(Label))
				{
					Setters =
					{
						new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = FontSize.Large },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};

			/// <summary>
			/// Uses the literal 19, between Large (17) and ExtraLarge (22), stored as an int.
			/// </summary>
			public static readonly Style LabelBoldExtraLarge = new Style(typeof(Label))
				{
					Setters =
					{
					new Setter() { Property = Label.FontFamilyProperty, Value = FontRegularBold },
						new Setter() { Property = Label.FontSizeProperty, Value = 19 },
						new Setter() { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
					}
				};
		}
		#endregion
	}
}
