// Stand-in for the CarouselView.FormsPlugin package (Abstractions): the carousel view and the IEnumerable helpers it is read with.
using System.Collections;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
	/// <summary>Shows one item of ItemsSource at a time: the one at Position (an item that is a view is shown as it is).</summary>
	public class CarouselViewControl : ContentView
	{
		public static readonly BindableProperty ItemsSourceProperty =
			BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null, propertyChanged: Show);

		public static readonly BindableProperty PositionProperty =
			BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay, propertyChanged: Show);

		static void Show(BindableObject carousel, object oldValue, object newValue)
		{
			var control = (CarouselViewControl)carousel;
			control.Content = control.ItemsSource.GetItem(control.Position) as View;
		}

		public static readonly BindableProperty IsSwipeEnabledProperty =
			BindableProperty.Create(nameof(IsSwipeEnabled), typeof(bool), typeof(CarouselViewControl), true);

		public static readonly BindableProperty ShowArrowsProperty =
			BindableProperty.Create(nameof(ShowArrows), typeof(bool), typeof(CarouselViewControl), false);

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public int Position
		{
			get { return (int)GetValue(PositionProperty); }
			set { SetValue(PositionProperty, value); }
		}

		public bool IsSwipeEnabled
		{
			get { return (bool)GetValue(IsSwipeEnabledProperty); }
			set { SetValue(IsSwipeEnabledProperty, value); }
		}

		public bool ShowArrows
		{
			get { return (bool)GetValue(ShowArrowsProperty); }
			set { SetValue(ShowArrowsProperty, value); }
		}
	}

	public static class CarouselEnumerableExtensions
	{
		/// <summary>The number of items; 0 for a null source.</summary>
		public static int GetCount(this IEnumerable source)
		{
			if (source == null)
				return 0;
			if (source is ICollection collection)
				return collection.Count;
			var count = 0;
			foreach (var item in source)
				count++;
			return count;
		}

		/// <summary>The item at index; null for a null source or an index out of range.</summary>
		public static object GetItem(this IEnumerable source, int index)
		{
			if (source == null || index < 0)
				return null;
			if (source is IList list)
				return index < list.Count ? list[index] : null;
			var i = 0;
			foreach (var item in source)
			{
				if (i++ == index)
					return item;
			}
			return null;
		}
	}
}
