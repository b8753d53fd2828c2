/*
 * Represents one answer choice as a bindable model: setting selected raises notifications only on
 * a real change, and the display values for color, image, row height and editor are derived from
 * selected, allow_text and image_url_string. Members marked JsonIgnore are display-only and are
 * skipped by Newtonsoft serialization.
 */
using System;
using Survey.TransitionLogic;
using Xamarin.Forms;

namespace talraRel
{
	public class ChoiceModel : Model, ITransitionValue
	{
		[Newtonsoft.Json.JsonIgnore]
		public string description { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public string accent { get; set; }
		bool _selected;

		public bool selected
		{
			get
			{
				return _selected;
			}
			set
			{
				// Assigning the value already held is ignored, so rebinding the same state raises
				// no notifications.
				if (value != _selected)
				{
					_selected = value;
					NotifyPropertyChanged("selected");
					// color and enable_editor depend on selected, so their notifications are raised too.
					NotifyPropertyChanged("color");
					NotifyPropertyChanged("enable_editor");
				}
			}
		}

		public string _id { get; set; }
		public string label { get; set; }
		public string value { get; set; }
		public bool exclusive { get; set; }
		public string stick_to { get; set; }
		public bool allow_text { get; set; }
		public string image_url_string { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public Color color
		{
			get
			{
				if (_selected)
				{
					return UI.Highlight;
				}
				return UI.LightBlack;
			}
		}

		public string optional_value { get; set; }
		public string presence_type { get; set; }

		[Newtonsoft.Json.JsonIgnore]
		public Uri image_url
		{
			get
			{
				Uri image_url_uri = null;
				// new Uri is reached only after show_image has confirmed the string parses as an
				// absolute URI, so an empty or relative string yields null instead of throwing.
				if (show_image)
				{
					image_url_uri = new Uri(image_url_string);
				}
				return image_url_uri;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool show_image
		{
			get
			{
				Uri image_url_uri = null;
				return !string.IsNullOrEmpty(image_url_string) && Uri.TryCreate(image_url_string, UriKind.Absolute, out image_url_uri);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public int cell_height
		{
			get
			{
				// Rows with an image or a text editor get the tall height of 265; plain choices
				// get 50.
				if (show_image)
				{
					return 265;
				}
				if (allow_text)
				{
					return 265;
				}
				return 50;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public bool enable_editor
		{
			get
			{
				return allow_text && selected;
			}
		}
	}
}
