/*
 * Shows one generated view per item of ItemsSource inside an inner stack, below an optional title
 * label. Setting either ItemsSource or ItemDataTemplate calls BuildItems, which clears the inner
 * stack and rebuilds it from scratch, so whichever of the two is set last produces the rows. Each
 * row's view gets its item as binding context.
 */
using System.Collections;
using Xamarin.Forms;

namespace talraRel
{
    /// <summary>
    /// A stack that shows one row per item of ItemsSource, made from ItemDataTemplate (a cell or a
    /// view) with the item as its binding context, under an optional title.
    /// </summary>
    public class BindableStackLayout : StackLayout
    {
        /// <summary>
        /// Bindable so it can be the target of a binding. propertyChanged runs only when the new
        /// value differs from the old, so assigning the same collection again does not rebuild, and
        /// items added to that collection later are not picked up.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(BindableStackLayout), null,
            propertyChanged: (bindable, oldValue, newValue) => ((BindableStackLayout)bindable).BuildItems());

        /// <summary>
        /// Null when built with showTitle false; Title then reads null and ignores writes.
        /// </summary>
        private readonly CustomLabel titleLabel;
        private readonly StackLayout itemsLayout;
        private DataTemplate itemDataTemplate;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemDataTemplate
        {
            get { return itemDataTemplate; }
            set
            {
                itemDataTemplate = value;
                BuildItems();
            }
        }

        public string Title
        {
            get { return titleLabel?.Text; }
            set
            {
                if (titleLabel != null)
                {
                    titleLabel.Text = value;
                }
            }
        }

        public BindableStackLayout(bool showTitle)
        {
            Spacing = 0;

            if (showTitle)
            {
                titleLabel = new CustomLabel(UI.Styles.LabelMedium);
                Children.Add(titleLabel);
            }

            itemsLayout = new StackLayout { Spacing = 0, Padding = 0 };
            Children.Add(itemsLayout);
        }

        private void BuildItems()
        {
            itemsLayout.Children.Clear();

            if (ItemsSource == null || itemDataTemplate == null)
            {
                return;
            }

            foreach (var item in ItemsSource)
            {
                var content = itemDataTemplate.CreateContent();
                // A ViewCell contributes its View, and content that is not a View is skipped.
                var view = content is ViewCell cell ? cell.View : content as View;
                if (view != null)
                {
                    view.BindingContext = item;
                    itemsLayout.Children.Add(view);
                }
            }
        }
    }
}
