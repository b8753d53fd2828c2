/*
 * A drop-down of text buttons. The selected button sits in its own slot, and the rest sit in a
 * hidden list below it, or above it when opensDown is false. Tapping the selected button toggles
 * the list. Tapping a list button selects it, hides the list and raises SelectedItemChanged.
 * Colours follow TintColor: the selected button is filled and the others are outlined.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;
#endregion

namespace talraRel
{
	public class DropDownList : ContentView
	{
		public Color TintColor
		{
			get { return _tintColor; }
			set
			{
				_tintColor = value;
				if (_listLayout == null && _selectedButton == null) return;
				if (!App.IsAndroid) _listLayout.BackgroundColor = _tintColor;
				// Every list button is restyled as outlined. The selected button is held outside
				// the list layout, so it is filled separately below.
				for (var i = 0; i < _listLayout.Children.Count; i++)
				{
					var btn = (Button)_listLayout.Children[i];
					btn.BackgroundColor = Color.White;
					btn.TextColor = TintColor;
					btn.BorderColor = TintColor;
				}

				if (_selectedButton != null)
				{
					_selectedButton.BackgroundColor = TintColor;
					_selectedButton.TextColor = Color.White;
					_selectedButton.BorderColor = TintColor;
				}
			}
		}

		readonly StackLayout _listLayout;
		string _selectedItem;
		Color _tintColor = Color.Black;

		readonly Command _listClickedCommand;
		readonly Command _topClickCommand;
		List<DropDownButton> _listButtons;

		DropDownButton _selectedButton;
		StackLayout _mainStack;
		ContentView _selectedLayout;
		bool _opensDown;

		public event EventHandler<string> SelectedItemChanged;

		public string SelectedItem
		{
			get { return _selectedItem; }
			set
			{
				// Setting the same identifier again does nothing, so there is no re-sort or layout
				// pass.
				if (value == _selectedItem) return;

				// The previous selection goes back into the list with the list-tap command and
				// unselected colours.
				if (_selectedButton != null) 
				{	
					_selectedButton.BackgroundColor = UI.White;
					_selectedButton.TextColor = TintColor;
					_selectedButton.Command = _listClickedCommand;
					_listButtons.Add(_selectedButton);
					_selectedButton = null;
				}
				_selectedItem = value;

				// Identifiers are the segment texts, so if two segments share a text, the first in
				// list order wins. If nothing matches, no button is selected, but the value is
				// still stored.
				var btn = _listButtons?.FirstOrDefault(x => x.identifier == SelectedItem);
				if (btn != null)
				{
					_selectedButton = btn;
					_selectedButton.BackgroundColor = TintColor;
					_selectedButton.TextColor = UI.White;
					_selectedButton.Command = _topClickCommand;
					_listButtons.Remove(_selectedButton);
					// This restores insertion order. For example, with 1 selected and the list at
					// [0,2,3], selecting 2 gives [0,3,1] after the add and remove, which sorts to
					// [0,1,3].
					_listButtons.Sort((x, y) => x.originalIndex > y.originalIndex ? 1 : x.originalIndex < y.originalIndex ? -1 : 0);
				}
				UpdateLayout();
			}
		}

		public DropDownList(bool opensDown = true)
		{
			_opensDown = opensDown;
			_listLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Padding = new Thickness(2),
				Spacing = 2,
				IsVisible = false,
			};

			_selectedLayout = new ContentView();

			_mainStack = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 2
			};

			if(_opensDown)
			{
				_mainStack.Children.Add(_selectedLayout);
				_mainStack.Children.Add(_listLayout);
			} 
			else 
			{
				_mainStack.Children.Add(_listLayout);
				_mainStack.Children.Add(_selectedLayout);
			}

			HorizontalOptions = LayoutOptions.Fill;
			VerticalOptions = LayoutOptions.Start;
			Padding = new Thickness(0, 0);
			Content = _mainStack;

			_listClickedCommand = new Command(SetSelectedSegment);
			_topClickCommand = new Command(ToggleDropDown);
		}

		void UpdateLayout()
		{
			_listLayout.Children.Clear(); 
			foreach (var btn in _listButtons.AsNotNull())
				_listLayout.Children.Add(btn);
			_selectedLayout.Content = _selectedButton;
			_mainStack.ForceLayout();
		}


		public void AddSegment(string segmentText)
		{
			// Counting the selected button too makes the index equal to the number of segments
			// already added, so the third segment gets 2.
			var index = _listLayout.Children.Count;
			if (_selectedButton != null) index++;
			var btn = new DropDownButton(index, segmentText)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BorderColor = TintColor,
				BorderRadius = 0, 
				BorderWidth = 0,
				Text = segmentText, 
				TextColor = TintColor,
				BackgroundColor = Color.White,
				Command = _listClickedCommand,
				CommandParameter = index
			};

			_listButtons = _listButtons ?? new List<DropDownButton>();
			_listButtons.Add(btn);

			if (!App.IsAndroid) _listLayout.BackgroundColor = TintColor;
			_listLayout.Children.Add(btn);
			// Each new segment becomes the selection without raising SelectedItemChanged, so after
			// several adds the last one shows as selected.
			SelectedItem = segmentText;
		}

		void SetSelectedSegment(object o)
		{
			// The parameter is the originalIndex set in AddSegment. First throws if no list button
			// carries it.
			var selectedIndex = (int)o;
			SelectedItem = _listButtons.First(x => x.originalIndex == selectedIndex).identifier;
			ToggleDropDown();
			SelectedItemChanged?.Invoke(this, SelectedItem);
		}

		public Button GetSegmentButton(string identifier)
		{
			Button button = null;

			if (_listButtons != null)
			{
				button = _listButtons.FirstOrDefault(x => x.identifier == identifier);
			}

			// The selected button is kept out of _listButtons, so it is checked on its own. The
			// result is null when neither matches.
			if (button == null && _selectedButton != null && _selectedButton.identifier == identifier)
			{
				button = _selectedButton;
			}

			return button;
		}

		void ToggleDropDown()
		{
			_listLayout.IsVisible = !_listLayout.IsVisible;
		}
	}

	public class DropDownButton : Button
	{
		/// <summary>
		/// Position in adding order, used to keep the list sorted.
		/// </summary>
		public int originalIndex { get; set; }
		public string identifier { get; set; }

		public DropDownButton(int original, string id)
		{
			originalIndex = original;
			identifier = id;
		}
	}
}
