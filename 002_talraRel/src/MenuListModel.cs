/*
 * Holds one menu entry's name, selection state and class id. Every set raises a property-changed
 * notification, even when the value is unchanged, so bound views such as the menu cell's button
 * refresh.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace talraRel
{
	public class MenuListModel : NotifyPropertyChangedHelper
	{
		private string _name = string.Empty;
		private bool _isSelected = false;
		private string _classId = string.Empty;

		public string Name
		{
			get { return _name; }
			set
			{
				_name = value;
				OnPropertyChanged(nameof(Name));
			}
		}

		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				_isSelected = value;
				OnPropertyChanged(nameof(IsSelected));
			}
		}

		public string ClassId
		{
			get { return _classId; }
			set
			{
				_classId = value;
				OnPropertyChanged(nameof(ClassId));
			}
		}
	}
}
