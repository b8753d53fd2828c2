using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// Holds a page's content and lays at most one pop-up over it, on a dimmed backdrop.
    /// </summary>
    public class PopUpLayout : ContentView
    {
        private readonly Grid layout;
        private View content;
        private View popup;

        public PopUpLayout()
        {
            layout = new Grid
            {
                Padding = 0,
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            base.Content = layout;
        }

        /// <summary>
        /// The page's own content, under any pop-up.
        /// </summary>
        public new View Content
        {
            get { return content; }
            set
            {
                if (content != null)
                {
                    layout.Children.Remove(content);
                }

                content = value;

                if (content != null)
                {
                    layout.Children.Insert(0, content);
                }
            }
        }

        public bool IsPopupActive => popup != null;

        public void ShowPopup(View view)
        {
            DismissPopup();

            if (view == null)
            {
                return;
            }

            popup = new ContentView
            {
                BackgroundColor = Color.FromRgba(0, 0, 0, 0.5),
                Padding = 20,
                Content = view
            };
            layout.Children.Add(popup);
        }

        public void DismissPopup()
        {
            if (popup != null)
            {
                layout.Children.Remove(popup);
                // A pop-up that is awaited (PopupTaskView) is done once it is dismissed.
                ((popup as ContentView)?.Content as PopupTaskView)?.OnPopupCompleted();
                popup = null;
            }
        }
    }
}
