/*
 * A stack of views rebuilt from ItemTemplate and ItemsSource whenever either one is set, and
 * hidden until IsOpened is set true.
 */
using System.Collections;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// A vertical list of menu entries made from ItemTemplate (a cell or a view) per item of
    /// ItemsSource; it shows only while IsOpened.
    /// </summary>
    public class MenuList : StackLayout
    {
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;

        public MenuList()
        {
            // Starts closed; IsOpened just mirrors IsVisible.
            IsVisible = false;
        }

        public double ItemSpace
        {
            get { return Spacing; }
            set { Spacing = value; }
        }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                BuildItems();
            }
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                BuildItems();
            }
        }

        public bool IsOpened
        {
            get { return IsVisible; }
            set { IsVisible = value; }
        }

        private void BuildItems()
        {
            // Every rebuild starts empty, so the menu stays empty until both the source and the
            // template are set.
            Children.Clear();

            if (itemsSource == null || itemTemplate == null)
            {
                return;
            }

            // The source is read once per rebuild; later changes to a collection show only after
            // ItemsSource is set again.
            foreach (var item in itemsSource)
            {
                var content = itemTemplate.CreateContent();
                // A ViewCell template contributes its inner view; content that is neither a cell
                // nor a view is skipped.
                var view = content is ViewCell cell ? cell.View : content as View;
                if (view != null)
                {
                    // Each entry binds to its own item.
                    view.BindingContext = item;
                    Children.Add(view);
                }
            }
        }
    }
}
