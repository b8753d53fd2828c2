/*
 * Builds a list cell that shows one survey from a HomeContext binding context. The cell displays
 * the title, time, reward, flags and an info/action footer, and offers an Archive context menu
 * item. Almost every element takes its text or visibility from a binding path on that context:
 * "survey.*" paths read the nested survey, while bare paths such as "has_info" or "action_title"
 * read the context itself. Taps on the body and on the info strip are passed to the OnCellTapped
 * and OnInfoTapped callbacks. Archiving is refused while active responses for the same survey _id
 * exist, and otherwise needs a confirmation before API.RequestDeleteSurvey runs.
 */
using System;
using System.Linq;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel {
  public class HomeCell : ViewCell {
    /// <summary>
    /// Row holding the download icon and "Updating" label, placed in the header grid's middle
    /// column; both children are hidden unless survey.update_available is true.
    /// </summary>
    public StackLayout updatingNotice;
    /// <summary>
    /// Receives the tapped cell's context when the meta info strip is tapped; an unassigned
    /// callback means the tap does nothing.
    /// </summary>
    public Action<HomeContext> OnInfoTapped;
    /// <summary>
    /// Receives the tapped cell's context when the main container is tapped.
    /// </summary>
    public Action<HomeContext> OnCellTapped;
    public event HomeContext.AsyncDelegate OnActionTapped;
    
    public HomeCell(bool allow_action = true) {
      Image imgUpdateNotice = new Image {
        Source = ImageSource.FromFile("ic_file_download_black_36dp.png"),
        HeightRequest = 17, 
        WidthRequest = 17,
        Aspect = Aspect.AspectFit,
        HorizontalOptions = LayoutOptions.EndAndExpand,
        VerticalOptions = LayoutOptions.Center,
        IsVisible = false,
      };
      
      CustomLabel updatingTextInfo = new CustomLabel(UI.Styles.LabelPlaceStatus) {
        TextColor = UI.Green,
        HorizontalOptions = LayoutOptions.End,
        HorizontalTextAlignment = TextAlignment.End,
        VerticalTextAlignment = TextAlignment.Center,
        VerticalOptions = LayoutOptions.Center,
        Text = "Updating",
        IsVisible = false,
      };
      // Holds both update indicators in one element so the header grid can place them together in
      // column 1.
      updatingNotice = new StackLayout {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.Start,
        Spacing = 2,
        Padding = 0,
        Children = {
          imgUpdateNotice,
          updatingTextInfo,
        }
      };
      
      // The icon and the label bind to the same flag, so they always appear or hide together.
      imgUpdateNotice.SetBinding(IsVisibleProperty,
        new Binding("survey.update_available"));
      updatingTextInfo.SetBinding(IsVisibleProperty,
        new Binding("survey.update_available"));

      CustomLabel header_label = new CustomLabel(UI.Styles.LabelBoldLarge) {
        TextColor = UI.Highlight,
        LineBreakMode = LineBreakMode.WordWrap
      };
      header_label.SetBinding(Label.TextProperty, new Binding("survey.title"));

      CustomLabel label_place_status = new CustomLabel(UI.Styles.LabelMedium) {
        TextColor = UI.Highlight,
        LineBreakMode = LineBreakMode.TailTruncation
      };
      // The text and the visibility come from the same string, so VisibilityConverter decides from
      // that string whether the time line takes up space.
      label_place_status.SetBinding(Label.TextProperty, new Binding("survey.survey_time_string"));
      label_place_status.SetBinding(IsVisibleProperty, 
        new Binding("survey.survey_time_string", converter: new VisibilityConverter()));

      CustomLabel reward_label = new CustomLabel(UI.Styles.LabelBoldMedium) {
        TextColor = UI.White,
      };
      reward_label.SetBinding(Label.TextProperty, new Binding("survey.reward_string"));

      Image timer_image = new Image {
        HeightRequest = 16,
        WidthRequest = 16,
        Source = "hourly_icon.png",
        VerticalOptions = LayoutOptions.Center,
      };
      // The hourly icon sits beside the reward text and shows only when survey.is_hourly is set.
      timer_image.SetBinding(IsVisibleProperty, new Binding("survey.is_hourly"));

      // Reward badge in the header grid's last column; MinimumWidthRequest 130 keeps it from
      // shrinking to the width of a short reward string.
      StackLayout stackpay = new StackLayout {
        Padding = new Thickness(8,4),
        VerticalOptions = LayoutOptions.Start,
        HorizontalOptions = LayoutOptions.End,
        Spacing = 0,
        Orientation = StackOrientation.Vertical,
        MinimumWidthRequest = 130,
        BackgroundColor = UI.Highlight,
        Children = { new StackLayout {
          Orientation = StackOrientation.Horizontal,
          Spacing = 0,
          Children = {
            reward_label, 
            timer_image,
          }}
        }
      };
      // The whole badge, including the hourly icon, is shown or hidden from survey.reward_string
      // through VisibilityConverter.
      stackpay.SetBinding(IsVisibleProperty,
        new Binding("survey.reward_string", converter: new VisibilityConverter()));

      // Column 0 is star-sized and takes whatever width the two auto columns (update notice,
      // reward badge) leave, so a long title wraps instead of pushing the badge off screen.
      Grid grid = new Grid {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.CenterAndExpand,
        Padding = new Thickness(0, 5, 0, 0),
        ColumnSpacing = 0,
        RowSpacing = 0,
        RowDefinitions = new RowDefinitionCollection {
          new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)},
        },
        ColumnDefinitions = {
          new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}, 
          new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)}, 
          new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)}, 
        }
      };
      // Added without a position, so this title/time stack lands in row 0, column 0.
      grid.Children.Add( new StackLayout {
        Padding = new Thickness(10,0),
        VerticalOptions = LayoutOptions.CenterAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Spacing = 0,
        Orientation = StackOrientation.Vertical,
        Children = { header_label, label_place_status }
      });
      grid.Children.Add(updatingNotice, 1, 0);
      grid.Children.Add(stackpay, 2, 0);

      CustomLabel short_description = new CustomLabel(UI.Styles.LabelMedium);
      // The padding sits on a wrapper, so the wrapper's visibility, not just the label's, removes
      // the description's spacing when it has no text.
      ContentView short_description_view = new ContentView {
        Padding = new Thickness(4, 3, 4, 5),
        Content = short_description
      };
      short_description.SetBinding(Label.TextProperty, new Binding("survey.truncated_short_description"));
      short_description_view.SetBinding(IsVisibleProperty, 
        new Binding("survey.truncated_short_description", converter: new VisibilityConverter()));
      
      // subtitleA goes into the tappable meta info strip. subtitleB is bound here but is not
      // placed in any layout in this cell.
      CustomLabel subtitleA = new CustomLabel(UI.Styles.LabelSmall);
      subtitleA.SetBinding(Label.TextProperty, new Binding("survey.subtitleA"));
      subtitleA.SetBinding(IsVisibleProperty, new Binding("survey.subtitleA", converter: new VisibilityConverter()));
      CustomLabel subtitleB = new CustomLabel(UI.Styles.LabelBoldSmall);
      subtitleB.SetBinding(Label.TextProperty, new Binding("survey.subtitleB"));
      subtitleB.SetBinding(IsVisibleProperty, new Binding("survey.subtitleB", converter: new VisibilityConverter()));
      // "NEW!" banner above the header grid, hidden by default until survey.is_new binds it to
      // true.
      StackLayout stack_alert_new = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.EndAndExpand,
        IsVisible = false,
        Spacing = 0,
        Padding = new Thickness(10, 5, 10, 0),
        MinimumWidthRequest = 50,
        Children =
        {
          new CustomLabel(UI.Styles.LabelPlaceStatus)
          {
            TextColor = UI.Green,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            Text = "NEW!"
          }
        }
      };
      // Uses the string-path overload of SetBinding; it is the same binding as an explicit Binding
      // with no converter.
      stack_alert_new.SetBinding(IsVisibleProperty, "survey.is_new");
      
      StackLayout stack_alert_recurring = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        VerticalOptions = LayoutOptions.CenterAndExpand,
        Spacing = 2,
        Padding = 0,
        Children =
        {
          new Image
          {
            Source = ImageSource.FromFile("restore_icon.png"),
            HeightRequest = 17, 
            WidthRequest = 17,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Center,
          },
          new CustomLabel(UI.Styles.LabelPlaceStatus)
          {
            TextColor = UI.Green,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            Text = "Recurring"
          }
        }
      };
      // The recurring row is built and bound here, but it is not added to any layout in this cell.
      stack_alert_recurring.SetBinding(IsVisibleProperty, new Binding("survey.is_recurring"));
      
      StackLayout stack_alert_shipment_required = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        VerticalOptions = LayoutOptions.CenterAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Spacing = 6,
        Padding = 0,
        Children =
        {
          new Image
          {
            Source = ImageSource.FromFile("shipment_icon.png"),
            HeightRequest = 14, 
            WidthRequest = 14,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
          },
          new CustomLabel(UI.Styles.LabelPlaceStatus)
          {
            TextColor = UI.Highlight,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12,
            Text = "Shipment Required"
          }
        }
      };
      // Shown under the short description only when survey.shipment_required is true.
      stack_alert_shipment_required.SetBinding(IsVisibleProperty, "survey.shipment_required");

      TapGestureRecognizer info_tap = new TapGestureRecognizer();
      // The sender is the StackLayout carrying this recognizer. The "as" cast gives null instead
      // of throwing if the context is not a HomeContext, so the callback can receive null.
      info_tap.Tapped += (sender, e) => {
        var homeContext = ((StackLayout) sender).BindingContext as HomeContext;
        OnInfoTapped?.Invoke(homeContext);
      };
      StackLayout stack_meta_info = new StackLayout {
        Spacing = 0,
        Padding = new Thickness(10,10),
        VerticalOptions = LayoutOptions.CenterAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Orientation = StackOrientation.Vertical,
        Children =
        {
          subtitleA,
        },
        GestureRecognizers = { info_tap }
      };
      // The info strip and its vertical divider both follow has_info, so the divider never shows
      // next to a hidden strip.
      stack_meta_info.SetBinding(IsVisibleProperty, "has_info");
      
      BoxView meta_info_border_top = new BoxView {Style = UI.Styles.BorderLightV};
      meta_info_border_top.SetBinding(IsVisibleProperty, "has_info");
      
      // The literal "{title}" text applies only until the action_title binding replaces it.
      CustomLabel action_header = 
        new CustomLabel() { 
          Style = UI.Styles.LabelCondensedLarge,
          HorizontalOptions = LayoutOptions.FillAndExpand,
          VerticalTextAlignment = TextAlignment.Center,
          HorizontalTextAlignment = TextAlignment.Center,
          Text = "{title}",
        };
      // Header, subtitle and any disabled state share the same action_color binding, so they
      // change color together.
      action_header.SetBinding(Label.TextColorProperty, "action_color");
      action_header.SetBinding(Label.TextProperty, "action_title");
      action_header.SetBinding(IsVisibleProperty, "action_title", converter: new VisibilityConverter());
      Image actionRightChevron = new Image {
        Source = ImageSource.FromFile("disclosure.png"),
        HeightRequest = 12,
        WidthRequest = 12,
        Aspect = Aspect.AspectFit,
      };
      // The chevron and the IsEnabled binding further down both follow has_selectable_action, so a
      // disclosure arrow appears only on actions that can be selected.
      actionRightChevron.SetBinding(IsVisibleProperty, "has_selectable_action");
      CustomLabel action_subtitle = new CustomLabel()
      {
        Style = UI.Styles.LabelCondensedSmall,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalTextAlignment = TextAlignment.Center,
        LineBreakMode = LineBreakMode.TailTruncation,
        Text = "{subtitle}",
      };
      action_subtitle.SetBinding(Label.TextColorProperty, "action_color");
      action_subtitle.SetBinding(Label.TextProperty, "action_subtitle");
      action_subtitle.SetBinding(IsVisibleProperty, "action_subtitle", converter: new VisibilityConverter());
      StackLayout stack_action_content = new StackLayout {
        Spacing = 0,
        Padding = new Thickness(20,15),
        VerticalOptions = LayoutOptions.CenterAndExpand,
        HorizontalOptions = LayoutOptions.CenterAndExpand,
        Orientation = StackOrientation.Vertical,
        Children = {
          new StackLayout {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            Orientation = StackOrientation.Horizontal,
            Padding = 0,
            Spacing = 4,
            Children = { action_header, actionRightChevron }, 
          },
          action_subtitle,
        }
      };
      // has_action controls whether the action area is shown. has_selectable_action controls
      // whether it is enabled, so an action can be visible but not interactive.
      stack_action_content.SetBinding(IsVisibleProperty, "has_action");
      stack_action_content.SetBinding(VisualElement.IsEnabledProperty, "has_selectable_action");
      // Used as the outer right-edge border in both platform layouts below, not inside the action
      // row.
      BoxView meta_action_border_top = new BoxView { Style = UI.Styles.BorderLightV };

      TapGestureRecognizer cell_tap = new TapGestureRecognizer();
      // Same pattern as info_tap: the recognizer is on stack_container, so any tap on the card
      // body passes its HomeContext, or null, to OnCellTapped.
      cell_tap.Tapped += (sender, e) => {
        var homeContext = ((StackLayout) sender).BindingContext as HomeContext;
        OnCellTapped?.Invoke(homeContext);
      };
      // Card body, from top to bottom: top border, NEW banner, header grid, description plus
      // shipment notice, divider, info/action footer row, and a 2-unit bottom border.
      StackLayout stack_container = new StackLayout {
        BackgroundColor = UI.White,
        Orientation = StackOrientation.Vertical,
        VerticalOptions = LayoutOptions.StartAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Padding = 0,
        Spacing = 0,
        Children =
        {
          new BoxView  { Style = UI.Styles.BorderLightH },
          stack_alert_new,
          grid,
          new StackLayout {
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.StartAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(10,3,10,6),
            Spacing = 4,
            Children = {
              short_description_view,
              stack_alert_shipment_required
            }
          },
          new BoxView  { Style = UI.Styles.BorderLightH },
          new StackLayout {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Padding = 0,
            Spacing = 0,
            Children = {
                stack_meta_info,
                meta_info_border_top,
                stack_action_content
            }
          },
          new BoxView  { Style = UI.Styles.BorderLightH, HeightRequest = 2 },
        },
        GestureRecognizers = { cell_tap }
      };

      BoxView right_border = new BoxView {
        Style = UI.Styles.BorderLightV
      };

      // Context-menu action. Its handler reads the cell's own HomeContext through
      // CommandParameter, not through a captured variable, so a recycled cell acts on whatever
      // context it currently shows.
      MenuItem archive = new MenuItem {
        Text = "Archive",
        IsDestructive = true,
      };
      // Path "." binds CommandParameter to the whole binding context, which is the HomeContext the
      // handler casts back.
      archive.SetBinding(MenuItem.CommandParameterProperty, new Binding { Path = "." });
      archive.Clicked += async (sender, e) => {
        // This is a direct cast, so a non-HomeContext parameter throws. A null parameter leaves
        // survey_context null, and the handler then does nothing.
        var survey_context = (HomeContext)((MenuItem)sender)?.CommandParameter;
        var survey = survey_context?.survey;
        // Archiving is skipped for the entry titled "Recommended Jobs" and when there is no root
        // page to show dialogs on.
        if (survey != null && survey.title != "Recommended Jobs" && !(App.RootPage is null)) {
          var response_count = 0;
          // The count stays 0 when App.Responses or its responses list is null, or when
          // active_responses fails HasItems.
          if (!(App.Responses?.responses is null)) {
            if (App.Responses.active_responses.HasItems()) {
              // Counts active responses with the same _id as this survey. For example, two
              // in-progress responses for the survey give a count of 2, which blocks archiving.
              response_count = 
                App.Responses.active_responses.Where((response) => response._id == survey._id).ToList().Count;
            }
          }
          // Any pending response for this survey stops the archive after an informational alert,
          // before the confirmation dialog.
          if (response_count > 0) {
            await App.RootPage.DisplayAlert(
              "Responses in Progress",
              "Please delete all pending responses before archiving this project", 
              "Okay");
            return;
          }
          // Only a "Yes" answer, meaning Compare.DisplayAlert returns true, goes on to the delete
          // request; "No" leaves the survey untouched.
          if (await Compare.DisplayAlert(
            App.RootPage,
            "Warning",
            $"Are you sure you want to archive \"{survey.title}\"?", 
            "Yes",
            "No",
            true,
            false,
            null)) {
            // The request is started and not awaited, so the handler returns without waiting for
            // the deletion.
            API.RequestDeleteSurvey(survey);
          }
        }
      };
      // Adding the item to ContextActions exposes Archive through the platform's context gesture
      // for this cell.
      ContextActions.Add(archive);
      // Android wraps the card in a horizontal StackLayout with a border view on each side. Other
      // platforms use a three-column grid.
      if (App.IsAndroid) {
        stack_container.HorizontalOptions = LayoutOptions.FillAndExpand;
        // Padding of 10 on the sides and 20 at the bottom separates adjacent cards in the list.
        View = new StackLayout {
          Orientation = StackOrientation.Horizontal,
          VerticalOptions = LayoutOptions.StartAndExpand,
          HorizontalOptions = LayoutOptions.FillAndExpand,
          Padding = new Thickness(10, 0, 10, 20),
          Spacing = 0,
          Children = {
            right_border,
            stack_container,
            meta_action_border_top,
          }
        };
      } else { 
        // Columns of 1 absolute unit on each side hold the border views, and the star column
        // between them gives the card all the remaining width.
        Grid view_grid = new Grid {
          VerticalOptions = LayoutOptions.StartAndExpand,
          HorizontalOptions = LayoutOptions.FillAndExpand,
          Padding = new Thickness(10,0,10,20),
          RowSpacing = 0,
          ColumnSpacing = 0,
          RowDefinitions = new RowDefinitionCollection {
            new RowDefinition {Height = new GridLength(1, GridUnitType.Auto)},
          },
          ColumnDefinitions = {
            new ColumnDefinition {Width = new GridLength(1, GridUnitType.Absolute)}, 
            new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}, 
            new ColumnDefinition {Width = new GridLength(1, GridUnitType.Absolute)}, 
          }
        };
        // Added without a position, so right_border goes to column 0, the left edge.
        view_grid.Children.Add(right_border);
        view_grid.Children.Add(stack_container, 1, 0);
        view_grid.Children.Add(meta_action_border_top, 2, 0);
        // The same padding as the Android branch keeps the card spacing equal on both layouts.
        View = view_grid;
      }
    }
  }
}
