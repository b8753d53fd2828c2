/*
 * Builds a grouped-list header for shifts. Its title, sort text, reward, expand/collapse icon and
 * message are bound to properties under Key of the binding context. A caller-supplied
 * contextFromBinding delegate turns that context into the ShiftModel used by the taps and the
 * countdown. Tapping the icon area raises OnCollapseTapGesture and tapping the title area raises
 * OnSortTapGesture, each with that model. On non-Android platforms the cell sets its own Height
 * from which optional parts are visible and from the measured message, and recomputes it when a
 * context arrives.
 */
using System;
using Xamarin.Forms;
namespace talraRel
{
	public class ShiftHeaderCell : ViewCell
	{
		/// <summary>
		/// Base row height used on non-Android platforms before the optional reward and message
		/// heights are added.
		/// </summary>
		const int IOS_HEIGHT = 55;

		public delegate void ContextDelegate(ShiftModel context);
		public event ContextDelegate OnCollapseTapGesture;
		public event ContextDelegate OnSortTapGesture;

		/// <summary>
		/// The code creating the cell must set this. While it or the binding context is null,
		/// context is null, so no tap event is raised and UpdateTime leaves the timer label
		/// unchanged.
		/// </summary>
		public Func<object, ShiftModel> contextFromBinding;
		private ShiftModel context {
			get {
				if (contextFromBinding == null || BindingContext == null)
					return null;
				else
					return contextFromBinding.Invoke (BindingContext);
			}
		}

		private CustomLabel timeRemaining;
		private ContentView paymentContainer;

		StackLayout descriptionStack;
		CustomLabel description;

		/// <summary>
		/// Horizontal padding of the message stack; its vertical padding is 10.
		/// </summary>
		const int DESCRIPTION_PADDING = 15;

		public ShiftHeaderCell () : base ()
		{
			var sectionTitle = new CustomLabel (UI.Styles.TableSection) {
				FontSize = 14
			};
			sectionTitle.SetBinding (Label.TextProperty, "Key.title_with_assignment_count");

			var orderTitle = new CustomLabel (UI.Styles.TableSection) {
				Text = "SORT BY...",
				FontSize = 11
			};

			var orderBy = new CustomLabel (UI.Styles.TableSection) {
				FontSize = 11,
				TextColor = UI.LightBlack
			};
			orderBy.SetBinding (Label.TextProperty, "Key.sort_string");

			var sortStackLayout = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Spacing = 5,
				Padding = 0,
				Children = {
					orderTitle,
					orderBy
				}
			};

			var sectionInfo = new StackLayout {
				Padding = new Thickness (15, 10, 15, 10),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Spacing = 0,
				Children = {
					sectionTitle,
					sortStackLayout
				}
			};

			timeRemaining = new CustomLabel (UI.Styles.TableSectionTimer) {
				HorizontalTextAlignment = TextAlignment.End,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};

			ContentView timeFrame = new ContentView {
				Padding = new Thickness (15, 10, 15, 10),
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = timeRemaining
			};

			var paymentLabel = new CustomLabel (UI.Styles.TableSectionTimer);
			paymentLabel.SetBinding (Label.TextProperty, "Key.reward_string");

			paymentContainer = new ContentView {
				BackgroundColor = UI.BackgroundGrey,
				Padding = new Thickness (10, -5, 10, -5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = paymentLabel
			};
			// The container is shown according to reward_string passed through
			// VisibilityConverter, and that visibility decides the +16 in each height calculation.
			paymentContainer.SetBinding (IsVisibleProperty, "Key.reward_string", converter: new VisibilityConverter ());

			var paymentImage = new Image {
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 20,
				WidthRequest = 20,
				Aspect = Aspect.AspectFit
			};
			paymentImage.SetBinding (Image.SourceProperty, "Key.expandCollapsePath");

			var paymentImageStack = new StackLayout {
				Padding = new Thickness (10, 8, 10, 4),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					paymentImage
				}
			};

			description = new CustomLabel (NamedSize.Medium) {
				VerticalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.WordWrap,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			description.SetBinding (Label.TextProperty, "Key.message");

			descriptionStack = new StackLayout {
				BackgroundColor = UI.White,
				Margin = new Thickness (0, 0, 0, 0),
				Padding = new Thickness (DESCRIPTION_PADDING, 10),
				Children = {
					description
				}
			};
			// With no converter, the bool flag drives visibility directly, and that visibility
			// decides whether the measured message height is added to the row height.
			descriptionStack.SetBinding (IsVisibleProperty, "Key.shouldShowMessage", converter: null);

			var v = new StackLayout {
				Padding = new Thickness (0, 0, 0, 10),
				Spacing = 0,
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Children = {
					new BoxView { Style = UI.Styles.BorderH },
					new StackLayout {
						Padding = 0, Spacing = 0,
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						BackgroundColor = UI.BackgroundGrey,
						Children = { sectionInfo, timeFrame, paymentImageStack }
					},
					paymentContainer,
					descriptionStack,
					new BoxView { Style = UI.Styles.BorderH }
				}
			};

			// Each handler reads context at tap time, so it passes the model of whatever item the
			// cell is bound to at that moment.
			paymentImageStack.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command ((view) => {
					if (context != null)
						OnCollapseTapGesture?.Invoke (context);
				})
			});

			sectionInfo.GestureRecognizers.Add (new TapGestureRecognizer {
				Command = new Command (() => {
					if (context != null)
						OnSortTapGesture?.Invoke (context);
				})
			});

			View = v;

			// Height example: a visible reward and a message measuring 40 give 55 + 16 + 40 + 16 =
			// 127. The measurement uses the label's current text, width and font.
			if (!App.IsAndroid) {
				int height = IOS_HEIGHT;
				if (paymentContainer.IsVisible) {
					height += 16;
				}
				if (descriptionStack.IsVisible) {
					height += (int)(App.DeviceInfo?.MeasureTextSize (text: description.Text, width: description.Width, fontSize: description.FontSize, fontName: description.FontFamily)).Value + 16;
				}
				Height = height;
			}

			// Recomputes the height when the message label itself receives a new binding context,
			// so the label's bound text and visibility are current when it is measured.
			description.BindingContextChanged += (sender, e) => {
				if (!App.IsAndroid) {
					int height = IOS_HEIGHT;
					if (paymentContainer.IsVisible) {
						height += 16;
					}
					if (descriptionStack.IsVisible) {
						height += (int)(App.DeviceInfo?.MeasureTextSize (text: description.Text, width: description.Width, fontSize: description.FontSize, fontName: description.FontFamily)).Value + 16;
					}
					Height = height;
				}
			};
		}

		protected override void OnBindingContextChanged ()
		{
			// The base call runs first so the new context reaches the child views and their bound
			// visibility and text are updated before the height reads them.
			base.OnBindingContextChanged ();
			if (!App.IsAndroid) {
				int height = IOS_HEIGHT;
				if (paymentContainer.IsVisible) {
					height += 16;
				}
				if (descriptionStack.IsVisible) {
					height += (int)(App.DeviceInfo?.MeasureTextSize (text: description.Text, width: description.Width, fontSize: description.FontSize, fontName: description.FontFamily)).Value + 16;
				}
				Height = height;
			}
			// Refreshes the countdown for the newly bound item; when context is null the previous
			// text stays.
			UpdateTime ();
		}

		/// <summary>
		/// Public, so code holding the cell can call it again to refresh the countdown text.
		/// </summary>
		public void UpdateTime ()
		{
			if (context != null) {
				ShiftModel model = context;
				// The text shows only while assigned_time is before assigned_expiration and the
				// current UTC time is still before expiration. For example, an expiration of 10:00
				// UTC checked at 10:05 clears the label.
				if (model.assigned_time < model.assigned_expiration && DateTime.UtcNow < model.assigned_expiration) {
					timeRemaining.Text = model.assigned_time_remaining_string;
				} else {
					timeRemaining.Text = "";
				}
			}
		}
	}
}
