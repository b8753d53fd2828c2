/*
 * Two list views with the same setup: uneven row heights, white separators, an optional cell type
 * used as the item template, and group headers drawn with GroupHeaderCell when grouping is on. The
 * second one asks the base list for element recycling.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class CustomListView : ListView
	{
		public bool disableBouncing;				
		public bool DisableLongClick = true;
		public CustomListView(Type cellType = null, bool IsGroupingEnabled = false, bool disableBouncing = false)
		{
			HasUnevenRows = true;
			SeparatorColor = UI.White;
			this.disableBouncing = disableBouncing;
			if (cellType != null) ItemTemplate = new DataTemplate(cellType);
			this.IsGroupingEnabled = IsGroupingEnabled;
			if (IsGroupingEnabled)
			{
				// Each group object needs a Key property for this binding to produce a header
				// text.
				GroupDisplayBinding = new Binding("Key");
				GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell));
			}
		}
	}

	public class CustomRecycleListView : ListView
	{
		public bool DisableLongClick = true;

		public CustomRecycleListView(Type cellType = null, bool IsGroupingEnabled = false)
			: base(ListViewCachingStrategy.RecycleElement)
		{
			HasUnevenRows = true;
			SeparatorColor = UI.White;
			if (cellType != null) ItemTemplate = new DataTemplate(cellType);
			this.IsGroupingEnabled = IsGroupingEnabled;
			if (IsGroupingEnabled)
			{
				GroupDisplayBinding = new Binding("Key");
				GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell));
			}
		}
	}
}
