/*
 * Builds Xamarin.Forms views for an info screen: collapsible category headers, full and condensed
 * section cells, and a list cell for learning-center entries. InfoCategoryCell keeps its category
 * model, and Toggle shows or hides the views that each InfoSectionCell stored on its section model
 * through cellView. A section's visibility can therefore only be toggled once its InfoSectionCell
 * has been built. Section cells render the description as HTML in a web view and append an
 * optional extra view below it. LearningCenterCell binds its controls to the cell's BindingContext
 * and raises OnActionTapped with a HomeContext when its action area is tapped.
 */
using System.Collections.Generic;

using Xamarin.Forms;

using Survey.Helper;

namespace talraRel
{
	public class InfoCategoryModel
	{
		public string title { get; set; }
		public List<InfoSectionModel> sections { get; set; }

		public InfoCategoryCell cellView { get; set; }
	}

	public class InfoCategoryCell : StackLayout
	{
		private ImageSource collapseImageSource;
		private ImageSource expandImageSource;

		private Image collapseImage;

		private InfoCategoryModel category;

		/// <summary>
		/// Starts false, so a new cell is expanded and shows the collapse icon.
		/// </summary>
		private bool collapsed;

		/// <summary>
		/// Builds one horizontal header row: the title on the left and a 22x22 icon pushed to the
		/// end by EndAndExpand. The section cells are not added here; Toggle reaches them through
		/// the model.
		/// </summary>
		public InfoCategoryCell (InfoCategoryModel category)
		{
			this.category = category;
			var header_label = new CustomLabel (UI.Styles.InfoHeaderLabel) { Text = category.title };

			collapseImageSource = ImageSource.FromFile("collapse.png");
			expandImageSource = ImageSource.FromFile("expand.png");

			collapseImage = new Image {
				VerticalOptions = LayoutOptions.EndAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				HeightRequest = 22,
				WidthRequest = 22,
				Aspect = Xamarin.Forms.Aspect.AspectFit,
				Source = collapseImageSource,
			};

			var contentView = new ContentView {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = new StackLayout {
					Spacing = 0,
					Padding = new Thickness (20, 25, 20, 10),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal,
					Children = {
						header_label,
						collapseImage
					}
				}
			};

			Orientation = StackOrientation.Vertical;
			Padding = 0;
			Spacing = 0;
			Children.Add (contentView);
		}

		public void Toggle ()
		{
			// Flipping the flag first means the icon and every section's visibility follow the new
			// state. For example, the first call sets collapsed to true, shows expandImageSource
			// and hides the sections.
			collapsed = !collapsed;
			collapseImage.Source = collapsed ? expandImageSource : collapseImageSource;
			if (category?.sections.AsNotNull () is var sections) {
				foreach (var section in sections) {
					// Sections whose cellView is still null fail this pattern and are skipped, so
					// sections without a built cell are left alone.
					if (section.cellView is StackLayout sectionCell) {
						sectionCell.IsVisible = !collapsed;
					}
				}
			}
		}
	}

	public class InfoSectionModel
	{
		/// <summary>
		/// Read-only and the same for every section, whatever its title or description.
		/// </summary>
		public string icon {
			get { return "history.png"; }
		}

		public string title { get; set; }
		public string description { get; set; }
		public View content { get; set; }

		/// <summary>
		/// Set by the InfoSectionCell constructor and read by InfoCategoryCell.Toggle.
		/// CondensedInfoSectionCell does not set it.
		/// </summary>
		public InfoSectionCell cellView { get; set; }
	}

	public class InfoSectionCell : StackLayout
	{
		public InfoSectionCell (InfoSectionModel section)
		{
			// Registering here lets a category toggle this cell later. If a second InfoSectionCell
			// is built for the same section, it replaces this one and only the newer cell is
			// toggled.
			section.cellView = this;
			// With the section as BindingContext, the "title" binding on the divider label and the
			// "description" binding below resolve against this model.
			BindingContext = section;
			var divider = new ImageDivider ();
			divider.label.SetBinding (Label.TextProperty, "title");

			// The description is shown as HTML from UI.FormatAsHtml rather than as a label. The
			// starting height request is 1.
			var description = new ExtendedWebView {
				Source = new HtmlWebViewSource () { Html = UI.FormatAsHtml (section.description) },
				VerticalOptions = LayoutOptions.FillAndExpand,
				ShouldOpenExternal = true,
				HeightRequest = 1,
			};

			// Visibility follows the bound description through the converter. The condensed cell
			// instead checks IsNullOrEmpty once at construction.
			description.SetBinding (IsVisibleProperty, new Binding ("description", BindingMode.Default, new talraRel.VisibilityConverter ()));

			var detail_content = new StackLayout {
				Spacing = 0,
				Padding = new Thickness (10, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					description
				}
			};

			Orientation = StackOrientation.Vertical;
			Spacing = 0;
			Padding = 0;
			Children.Add (divider);
			Children.Add (detail_content);

			// Extra content goes inside the padded detail stack, below the description.
			if (section.content != null) {
				detail_content.Children.Add (section.content);
			}
		}
	}

	public class CondensedInfoSectionCell : StackLayout
	{
		/// <summary>
		/// Unlike InfoSectionCell, this cell does not register on section.cellView, so a category's
		/// Toggle never hides it. The title is set once with a trailing colon rather than bound.
		/// </summary>
		public CondensedInfoSectionCell (InfoSectionModel section)
		{
			BindingContext = section;

			var header_label = new CustomLabel (NamedSize.Small) {
				FontFamily = UI.FontRegularBold,
				Text = section.title + ":",
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Start
			};

			// Only on iOS does the title get a minimum width of 100.
			if (App.IsIos) {
				header_label.MinimumWidthRequest = 100;
			}

			var description = new ExtendedWebView {
				Source = new HtmlWebViewSource () { Html = UI.FormatAsHtml (section.description) },
				VerticalOptions = LayoutOptions.FillAndExpand,
				HeightRequest = 1,
				ShouldOpenExternal = true,
				IsVisible = !string.IsNullOrEmpty (section.description)
			};

			var detail_content = new StackLayout {
				Spacing = 0,
				Padding = new Thickness (10, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					description
				}
			};

			// With a description, the title sits to the left of it in a horizontal row with no
			// padding. Without one, the layout is vertical with the title above any extra content
			// and a left inset of 10.
			Orientation = string.IsNullOrEmpty (section.description) ? StackOrientation.Vertical : StackOrientation.Horizontal;
			Spacing = 0;
			Padding = string.IsNullOrEmpty (section.description) ? new Thickness (10, 0, 0, 0) : 0;
			Children.Add (header_label);
			Children.Add (detail_content);

			if (section.content != null) {
				detail_content.Children.Add (section.content);
			}
		}
	}

	public class LearningCenterCell : ViewCell
	{
		/// <summary>
		/// Raised from the action area's tap command, and only with a HomeContext.
		/// </summary>
		public event HomeContext.AsyncDelegate OnActionTapped;

		// Constructor links stuff to controls
		public LearningCenterCell ()
		{
			var title_label = new CustomLabel (UI.Styles.LabelSurveyTitle) {
				HorizontalOptions = LayoutOptions.StartAndExpand,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			// These paths go through a nested survey object on whatever BindingContext the list
			// gives the cell.
			title_label.SetBinding (Label.TextProperty, new Binding ("survey.title"));
			title_label.SetBinding (Label.TextColorProperty, new Binding ("survey.learning_center_title_color"));

			var read_label = new CustomLabel (UI.Styles.LabelBoldMedium) {
				TextColor = UI.Green,
				Text = "Unread",
				HorizontalOptions = LayoutOptions.EndAndExpand,
				MinimumWidthRequest = 50,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.NoWrap
			};
			// The "Unread" tag is visible only while survey.is_read is false, because
			// InverseBoolConverter flips it.
			read_label.SetBinding (IsVisibleProperty, "survey.is_read", BindingMode.Default, new InverseBoolConverter ());

			var title_content = new StackLayout {
				Padding = new Thickness (10, 10, 10, 0),
				Orientation = StackOrientation.Horizontal,
				Children = {
					title_label,
					read_label,
				}
			};

			var content_label = new CustomLabel (UI.Styles.LabelDefault);
			content_label.SetBinding (Label.TextProperty, new Binding ("survey.pretty_short_description"));

			var subtitle_label = new CustomLabel (UI.Styles.LabelSmall);
			subtitle_label.SetBinding (Label.TextProperty, new Binding ("survey.subtitleA"));
			subtitle_label.SetBinding (IsVisibleProperty, new Binding ("survey.subtitleA", converter: new VisibilityConverter ()));

			var substatus_label = new CustomLabel (UI.Styles.LabelBoldSmall);
			substatus_label.SetBinding (Label.TextProperty, new Binding ("survey.subtitleB"));
			substatus_label.SetBinding (IsVisibleProperty, new Binding ("survey.subtitleB", converter: new VisibilityConverter ()));

			var subtitle_content = new StackLayout {
				Spacing = 0,
				Padding = new Thickness (10, 10),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal,
				Children = { subtitle_label, substatus_label }
			};
			// has_info drives both the subtitle row and its vertical divider, so they appear and
			// disappear together.
			subtitle_content.SetBinding (IsVisibleProperty, new Binding ("has_info"));

			var subtitle_divider = new BoxView { Style = UI.Styles.BorderLightV };
			subtitle_divider.SetBinding (IsVisibleProperty, new Binding ("has_info"));

			// "{title}" is literal placeholder text that the action_title binding replaces once a
			// context is set.
			var action_title_label = new CustomLabel (NamedSize.Small) { Style = UI.Styles.LabelCondensedLarge,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "{title}"
			};
			action_title_label.SetBinding (Label.TextColorProperty, new Binding ("action_color"));
			action_title_label.SetBinding (Label.TextProperty, new Binding ("action_title"));
			action_title_label.SetBinding (IsVisibleProperty, new Binding ("action_title", converter: new VisibilityConverter ()));

			var disclosure = new Image {
				Source = ImageSource.FromFile ("disclosure.png"),
				HeightRequest = 12,
				WidthRequest = 12,
				Aspect = Xamarin.Forms.Aspect.AspectFit,
			};

			// The disclosure arrow shows only when the action can be selected, not merely when an
			// action exists.
			disclosure.SetBinding (IsVisibleProperty, new Binding ("has_selectable_action"));

			var action_subtitle_label = new CustomLabel (NamedSize.Small) { Style = UI.Styles.LabelCondensedSmall,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.TailTruncation,
				Text = "{subtitle}"
			};
			action_subtitle_label.SetBinding (Label.TextColorProperty, new Binding ("action_color"));
			action_subtitle_label.SetBinding (Label.TextProperty, new Binding ("action_subtitle"));
			action_subtitle_label.SetBinding (IsVisibleProperty, new Binding ("action_subtitle", converter: new VisibilityConverter ()));

			var action_content = new StackLayout {
				Spacing = 0,
				Padding = new Thickness (20, 15),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical,
				Children = {
					new StackLayout {
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						Orientation = StackOrientation.Horizontal,
						Padding = 0,
						Spacing = 4,
						Children = {
							action_title_label,
							disclosure,
						}
					},
					action_subtitle_label
				}
			};
			// An action can be visible (has_action) yet disabled (has_selectable_action false).
			// The tap handler also checks has_action at tap time, and a context that is not a
			// HomeContext never raises the event.
			action_content.SetBinding (IsVisibleProperty, new Binding ("has_action"));
			action_content.SetBinding (IsEnabledProperty, new Binding ("has_selectable_action"));
			action_content.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (() => {
				if (BindingContext is HomeContext homeContext && homeContext.has_action) {
					OnActionTapped?.Invoke (homeContext);
				}
			}) });

			// Used only in the non-Android layout, where it fills the right-hand 1-unit border
			// column.
			var action_divider = new BoxView { Style = UI.Styles.BorderLightV };

			// Stacks, from top to bottom: a top border, the title row, the padded description, a
			// separator, the subtitle and action block, and a 2-unit bottom border.
			var content = new StackLayout {
				Children = {
					new BoxView {
						HeightRequest = 1,
						Style = UI.Styles.BorderLightH
					},
					title_content,
					new ContentView () { Padding = new Thickness (10, 0, 10, 10), Content = content_label },
					new BoxView {
						Style = UI.Styles.BorderLightH
					},
					new StackLayout {
						Orientation = StackOrientation.Vertical,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = 0,
						Spacing = 0,
						Children = { subtitle_content, subtitle_divider, action_content }
					},
					new BoxView {
						HeightRequest = 2,
						Style = UI.Styles.BorderLightH
					}
				}
			};

			// Both branches wrap the content with thin vertical borders and 10/20 outer padding.
			// The first branch uses a horizontal StackLayout, and the second uses a three-column
			// Grid.
			Tooling.IfDroid (() => {
				content.HorizontalOptions = LayoutOptions.FillAndExpand;
				View = new StackLayout {
					Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.StartAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness (10, 0, 10, 20),
					Spacing = 0,
					Children = {
						new BoxView { Style = UI.Styles.BorderLightV },
						content,
						new BoxView { Style = UI.Styles.BorderLightV }
					}
				};
			}, () => {
				// The columns are 1 unit, star and 1 unit wide. The first BoxView is added without
				// a position, so it lands in column 0, row 0. The content fills the middle column
				// and action_divider forms the right border.
				base.View = new Grid {
					VerticalOptions = LayoutOptions.StartAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness (10, 0, 10, 20),
					RowSpacing = 0,
					ColumnSpacing = 0,
					RowDefinitions = {
						new RowDefinition { Height = new GridLength (1, GridUnitType.Star) }
					},
					ColumnDefinitions = {
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Absolute) },
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Absolute) },
					},
					Children = {
						new BoxView { Style = UI.Styles.BorderLightV },
						{ content, 1, 0 },
						{ action_divider, 2, 0 }
					}
				};
			});
		}
	}
}
