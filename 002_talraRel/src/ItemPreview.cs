/*
 * Builds the card that shows the last inventory item: an optional bordered icon, a grey "Last
 * Item" caption above the product name, and a tappable "View" box on the right. Text, colour and
 * visibility are all bound to the BindingContext's properties, so the card updates only when that
 * context raises change notifications. Tapping View passes the context to onViewCallback when the
 * context is an ItemPreviewContext.
 */
using System;
using Xamarin.Forms;
using NControl;

namespace talraRel
{
	public class ItemPreview : ContentView
	{
		/// <summary>
		/// Used as both the height and width of the item icon.
		/// </summary>
		private static int IconSize = 65;
		/// <summary>
		/// Assigned by the owner of the view; while it is null, tapping View does nothing.
		/// </summary>
		public ItemPreviewContext.ItemPreviewDelegateAsync onViewCallback;

		private CustomLabel productLabel;
		private CustomLabel infoLabel;

		/// <summary>
		/// Cleared for the length of an awaited callback, so repeated taps cannot start overlapping
		/// callbacks.
		/// </summary>
		private bool callbackEnabled;

		public ItemPreview()
		{
			callbackEnabled = true;
			BackgroundColor = UI.White;
			// Hides the entire card when the context has neither an item nor a missing barcode.
			SetBinding(IsVisibleProperty, new Binding("should_show"));

			productLabel = new CustomLabel
			{
				FontAttributes = FontAttributes.Bold,
				FontSize = 20,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				Text = "(none)"
			};

			productLabel.SetBinding(Label.TextColorProperty, new Binding("label_color"));
			productLabel.SetBinding(Label.TextProperty, new Binding("item_name"));
			productLabel.SetBinding(IsVisibleProperty, new Binding("item_name", converter: new talraRel.VisibilityConverter()));

			infoLabel = new CustomLabel
			{
				TextColor = UI.PlaceholderGrey,
				FontSize = 12,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				Text = "Last Item"
			};

			#region View Label
			var viewLabel = new CustomLabel
			{
				Style = UI.Styles.LabelCondensedLarge,
				TextColor = UI.Green,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "View"
			};
			var rightArrow = new Image { Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 12, WidthRequest = 12, Aspect = Aspect.AspectFit };

			var viewContainer = new StackLayout { Padding = new Thickness(5, 10), VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Spacing = 0,
				Children =
				{
					new StackLayout
					{
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing = 4,
						Children =
						{
							viewLabel,
							rightArrow
						}
					} 
				}
			};

			// The minimum width keeps the View box from being squeezed by a long product name.
			var viewStack = new CardView<StackLayout>(viewContainer) { MinimumWidthRequest = 130 };
			viewStack.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(async () => {
					// The flag is cleared before the await and restored after it, so a second tap
					// during a slow callback is ignored.
					if (callbackEnabled && onViewCallback != null && BindingContext is ItemPreviewContext itemPreview)
					{
						callbackEnabled = false;
						await onViewCallback(itemPreview);
						callbackEnabled = true;
					}
				})
			});
			// Hidden while the context holds a missing barcode, so there is no item to view.
			viewStack.SetBinding(IsVisibleProperty, new Binding("is_viewable"));
			#endregion

			#region Image
			// Starts hidden so that nothing shows before the binding to item_icon supplies a
			// value.
			var image = new CustomImage
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = IconSize,
				WidthRequest = IconSize,
				BorderColor = UI.Green,
				BorderWidth = 2,
				IsVisible = false
			};
			image.SetBinding(IsVisibleProperty, new Binding("item_icon", converter: new talraRel.VisibilityConverter()));
			image.SetBinding(Image.SourceProperty, new Binding("item_icon"));
			#endregion

			#region Final Card
			// A two-unit green rule runs along the top, then a row with the icon and labels
			// filling the left and the View box on the right.
			var cardContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 0,
				Children =
				{
					new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 2, Color = UI.Green },
					new StackLayout
					{
						Padding = new Thickness { Left = 10, Right = 10, Bottom = 5, Top = 5 },
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Children =
						{
							new StackLayout
							{
								Orientation = StackOrientation.Vertical,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								Children =
								{
									new StackLayout
									{
										HorizontalOptions = LayoutOptions.FillAndExpand,
										Orientation = StackOrientation.Horizontal,
										Children =
										{
											image,
											new StackLayout
											{
												Spacing = 2,
												Orientation = StackOrientation.Vertical,
												VerticalOptions = LayoutOptions.CenterAndExpand,
												Children =
												{
													infoLabel,
													productLabel
												}
											}
										}
									}
								}
							},
							viewStack
						}
					},
				}
			};
			#endregion

			Content = cardContainer;
		}
	}
}
