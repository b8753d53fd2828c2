/*
 * Builds the list cell for one chat message entirely from bindings on the cell's BindingContext.
 * The message text, attachment gallery and note actions sit in a bubble in the middle column of a
 * three-column grid. An avatar with a left-pointing arrow is shown for messages that are not the
 * user's, and a right-pointing arrow for the user's own. A metadata row sits under the bubble, an
 * upload-status icon sits beside it, and the model supplies colours, alignment, column widths,
 * visibility flags and opacity per message, so one template serves both sides of the conversation.
 * The constructor only assembles this view tree and keeps no other state.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using NGraphics;

using Survey.Helper;

using TextAlignment = Xamarin.Forms.TextAlignment;
using Rect = NGraphics.Rect;

namespace talraRel
{
    /// <summary>
    /// Chat bubble cell whose layout and content are decided by the bound item rather than by code
    /// paths inside the cell.
    /// </summary>
    public class MessagesChatBubbleCell : ViewCell
    {
        /// <summary>
        /// The optional callback is handed unchanged to the note action control, so selecting an
        /// action raises it with that action and its note; passing nothing leaves that control's
        /// callback null.
        /// </summary>
        public MessagesChatBubbleCell(Func<UserNoteAction, UserNoteModel, System.Threading.Tasks.Task> onActionSelected = null)
        {
            // On iOS the text is tail-truncated, while other platforms wrap it by word.
            var lblText = new MaxSizeLabel
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = UI.MessageTextGrey,
                LineBreakMode = App.IsIos ? LineBreakMode.TailTruncation : LineBreakMode.WordWrap

            };
            lblText.SetBinding(Label.TextProperty, new Binding("text"));

            var galleryAttachments = new MessageAttachmentGallery();
            galleryAttachments.SetBinding(MessageAttachmentGallery.AttachmentsProperty, new Binding("attachments"));
            // The gallery's visibility follows attachments_message rather than the attachments
            // list itself, the same property that drives the summary label in the metadata row, so
            // both appear or hide together.
            galleryAttachments.SetBinding(VisualElement.IsVisibleProperty, new Binding("attachments_message", converter: new VisibilityConverter()));

            var actionsControl = new NoteActionLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                onActionSelected = onActionSelected
            };

            // Wraps the action buttons with a thin grey rule above them, separating them from the
            // message text and attachments inside the bubble.
            var linearActionsStackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Padding = 3,
                Children = {
                    new BoxView { Style = UI.Styles.BorderLightH, Color = UI.MessageTextGrey },
                    actionsControl
                }
            };

            actionsControl.SetBinding(NoteActionLayout.NoteActionsProperty, new Binding("note_actions"));
            // The rule and the actions are shown only when the bound note_actions list reports
            // items through HasItems.
            linearActionsStackLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("note_actions", converter: new TemplateConverter<List<UserNoteAction>, bool>((x) => x.HasItems())));
            var outerStackLayout = new StackLayout
            {
                Spacing = 5,
                Padding = 10,

                Children = { lblText, galleryAttachments, linearActionsStackLayout }
            };

            // Background colour and horizontal alignment come from the item, which lets the same
            // bubble look and align differently for sent and received messages.
            outerStackLayout.SetBinding(VisualElement.BackgroundColorProperty, new Binding("chat_bubble_color"));
            outerStackLayout.SetBinding(View.HorizontalOptionsProperty, new Binding("chat_bubble_horizontal_options"));

            // Row 0 holds the avatar, bubble and arrows, and row 1 holds the metadata line; both
            // rows size to their content.
            var grid = new Grid
            {
                Padding = 5,
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                }
            };

            // All three column widths are bound, so the item decides how much room the avatar
            // column, the bubble column and the right arrow column take.
            var colBinding = new ColumnDefinition();
            colBinding.SetBinding(ColumnDefinition.WidthProperty, new Binding("chat_bubble_first_col_width"));

            var col2Binding = new ColumnDefinition();
            col2Binding.SetBinding(ColumnDefinition.WidthProperty, new Binding("chat_bubble_second_col_width"));

            var col3Binding = new ColumnDefinition();
            col3Binding.SetBinding(ColumnDefinition.WidthProperty, new Binding("chat_bubble_third_col_width"));


            grid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                colBinding,
                col2Binding,
                col3Binding
            };

            // The bubble always occupies the middle column of the first row.
            grid.Children.Add(outerStackLayout, 1, 0);

            // Draws a left-pointing triangle with its tip at the middle of the left edge and its
            // base on the right edge; at the 10 by 10 size below, the points are (0,5), (10,0) and
            // (10,10), filled with the received-message colour.
            var arrowUser = new NControl.Abstractions.NControlView((canvas, rect) =>
            {
                var w = rect.Width;
                var h = rect.Height;
                canvas.DrawPath(new PathOp[] { new MoveTo(0, h / 2), new LineTo(w, 0), new LineTo(w, h), new LineTo(0, h / 2) }, null, new SolidBrush(UI.ToNGraphicsColor(UI.MessageReceived)));
            })
            {
                // The bottom margin of 15 lifts the arrow so its tip meets the bubble above the
                // bubble's lower edge rather than at the very bottom.
                HeightRequest = 10,
                WidthRequest = 10,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Visible only when is_user_message is false, through the inverse converter.
            arrowUser.SetBinding(VisualElement.IsVisibleProperty, new Binding("is_user_message", converter: new InverseBoolConverter()));

            var lblAvatarText = new CustomLabel(NamedSize.Medium)
            {
                TextColor = UI.Highlight,
                FontAttributes = FontAttributes.Bold,
                FontFamily = UI.FontRegularBold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            lblAvatarText.SetBinding(Label.TextProperty, new Binding("author_initials"));

            var viewAvatar = new NControl.Abstractions.NControlView((canvas, rect) =>
            {
                // The ellipse is inset by one unit on each side so the 1-unit outline fits inside
                // the view; at 40 by 40 the ellipse rect is (1, 1, 38, 38). The outline is drawn
                // first and the white fill is painted over the same rect afterwards.
                canvas.DrawEllipse(new Rect(1, 1, rect.Width - 2, rect.Height - 2), new Pen(UI.Highlight.ToNGraphicsColor(), 1), null);
                canvas.FillEllipse(new Rect(1, 1, rect.Width - 2, rect.Height - 2), UI.White.ToNGraphicsColor());
            })
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Content = lblAvatarText
            };

            // Places the avatar and the left arrow side by side in column 0, with the arrow on the
            // side facing the bubble.
            var stackLayoutAvatarArrow = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,

                Children = { viewAvatar, arrowUser }
            };

            // The avatar group is hidden for the user's own messages, so only received messages
            // show who wrote them.
            stackLayoutAvatarArrow.SetBinding(VisualElement.IsVisibleProperty, new Binding("is_user_message", converter: new InverseBoolConverter()));

            grid.Children.Add(stackLayoutAvatarArrow, 0, 0);

            // Mirror of the left arrow: tip at the middle of the right edge and base on the left,
            // giving (10,5), (0,0) and (0,10) at 10 by 10, filled with the sent-message colour.
            var arrowAssist = new NControl.Abstractions.NControlView((canvas, rect) =>
            {
                var w = rect.Width;
                var h = rect.Height;
                canvas.DrawPath(new PathOp[] { new MoveTo(w, h / 2), new LineTo(0, 0), new LineTo(0, h), new LineTo(w, h / 2) }, null, new SolidBrush(UI.ToNGraphicsColor(UI.MessageSent)));
            })
            {
                // The left margin of -1 pulls the arrow one unit toward the bubble in column 1 so
                // the two shapes touch.
                HeightRequest = 10,
                WidthRequest = 10,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(-1, 0, 0, 15)
            };

            // Shown only for the user's own messages, the opposite of the avatar group.
            arrowAssist.SetBinding(VisualElement.IsVisibleProperty, new Binding("is_user_message"));

            grid.Children.Add(arrowAssist, 2, 0);

            var lblTextLine = new CustomLabel(NamedSize.Medium)
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.MessageTextGrey,
                FontSize = 12
            };
            // Shows the attachments summary text, and it is hidden when the same property is
            // judged empty by the visibility converter.
            lblTextLine.SetBinding(Label.TextProperty, new Binding("attachments_message"));
            lblTextLine.SetBinding(VisualElement.IsVisibleProperty, new Binding("attachments_message", converter: new VisibilityConverter()));
            // Shares the bubble's horizontal alignment so the metadata line sits on the same side
            // as the bubble.
            lblTextLine.SetBinding(View.HorizontalOptionsProperty, new Binding("chat_bubble_horizontal_options"));

            // Both of these labels only ever show a fixed dash separator; each has its own
            // visibility flag so the item decides which separators appear between the metadata
            // parts.
            var lblLineCharacterCount = new CustomLabel(NamedSize.Medium)
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.MessageTextGrey,
                FontSize = 12,
                Text = "-"
            };

            lblLineCharacterCount.SetBinding(VisualElement.IsVisibleProperty, new Binding("under_message_separator_visible"));


            var lblMessageLineCount = new CustomLabel(NamedSize.Medium)
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.MessageTextGrey,
                FontSize = 12,
                Text = "-"
            };

            lblMessageLineCount.SetBinding(VisualElement.IsVisibleProperty, new Binding("under_message_separator2_visible"));


            var lblReferencedNoteMessage = new CustomLabel(NamedSize.Medium)
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.MessageTextGrey,
                FontSize = 12
            };
            // Text of the referenced note, hidden when the visibility converter treats it as
            // absent.
            lblReferencedNoteMessage.SetBinding(Label.TextProperty, new Binding("referenced_note_message"));
            lblReferencedNoteMessage.SetBinding(VisualElement.IsVisibleProperty, new Binding("referenced_note_message", converter: new VisibilityConverter()));

            var image = new Image
            {
                WidthRequest = 15,
                HeightRequest = 15
            };
            // The small icon beside the author is shown only for messages that are not the user's.
            image.SetBinding(Image.SourceProperty, "icon_file");

            image.SetBinding(VisualElement.IsVisibleProperty, new Binding("is_user_message", converter: new InverseBoolConverter()));

            var lblAuthorName = new CustomLabel(NamedSize.Medium)
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = UI.MessageTextGrey,
                FontSize = 12
            };
            lblAuthorName.SetBinding(Label.TextProperty, new Binding("author_first"));
            // The author name is hidden when the bound value is judged empty by the converter.
            lblAuthorName.SetBinding(VisualElement.IsVisibleProperty, new Binding("author_first", converter: new VisibilityConverter()));


            // Left-to-right order of the metadata line is the icon, the author, a dash, the
            // referenced note, a second dash, and then the attachments summary.
            var linearStackLayout = new StackLayout
            {
                Padding = new Thickness(0, 2, 0, 0),
                Spacing = 3,
                Orientation = StackOrientation.Horizontal,

                Children = { image, lblAuthorName, lblLineCharacterCount, lblReferencedNoteMessage, lblMessageLineCount, lblTextLine }
            };

            linearStackLayout.SetBinding(View.HorizontalOptionsProperty, new Binding("chat_bubble_horizontal_options"));

            // A single flag can hide the whole metadata line regardless of the visibility of its
            // parts.
            linearStackLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("under_message_text_visible"));

            // Row 1, column 1, directly under the bubble.
            grid.Children.Add(linearStackLayout, 1, 1);


            var outerStackLayout2 = new StackLayout
            {
                Padding = 0,
                Spacing = 0,
                Children = { grid },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };

            // Upload status icon placed to the right of the bubble; its image and visibility both
            // come from upload_status_icon.
            var imgErrorIcon = new Image
            {
                WidthRequest = 20,
                HeightRequest = 20
            };

            imgErrorIcon.SetBinding(Image.SourceProperty, new Binding("upload_status_icon"));
            imgErrorIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("upload_status_icon", converter: new VisibilityConverter()));


            // Puts the grid and the upload status icon side by side with 10 units of padding
            // around the whole row.
            var contentView = new ContentView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(10),

                Content = new StackLayout
                {
                    Padding = 0,
                    Spacing = 6,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Horizontal,

                    Children = { outerStackLayout2, imgErrorIcon }
                }
            };


            var outerStackLayout3 = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children = { contentView }
            };

            // On iOS only, an extra 5 units of bottom padding is added under each cell.
            if (App.IsIos) {
                outerStackLayout3.Padding = new Thickness (0,0,0,5);
            }

            // Opacity is bound so the item can dim the entire message row.
            outerStackLayout3.SetBinding (VisualElement.OpacityProperty, new Binding("layout_opacity"));
            var separatorView = new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = UI.Grey,
                Opacity = .1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(46, -1, 0, 0),
            };

            separatorView.SetBinding(VisualElement.IsVisibleProperty, new Binding("last_in_group", converter: new InverseBoolConverter()));

            // Outermost container with the off-white background behind the whole cell; its only
            // child is the message row.
            var outerMostStackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                BackgroundColor = UI.OffWhite,

                Children = { outerStackLayout3 }
            };

            // Assigning View makes this tree the content the list displays for each bound item.
            View = outerMostStackLayout;
        }
    }
}
