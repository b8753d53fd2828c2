/*
 * Serves as the binding context for ItemPreview, describing either a found item or a scanned
 * barcode with no match. The display properties are computed on each read, and the item and
 * missing_barcode setters raise change notifications for the properties that depend on them.
 */
using System;
using Xamarin.Forms;

namespace talraRel
{
	public class ItemPreviewContext : BindableObject
	{
		public delegate System.Threading.Tasks.Task ItemPreviewDelegateAsync(ItemPreviewContext lastItemContext);

		public enum InteractionType
		{
			none,
			tapped,
			scanned,
		}

		private InventoryItemModel _item;
		public InteractionType _last_interaction;
		private string _missing_barcode;

		public InventoryItemModel item 
		{ 
			get { return _item; } 
			set
			{
				_item = value;
				// A newly set item clears the missing barcode. Setting missing_barcode does not
				// clear the item, so item_name keeps showing the product.
				_missing_barcode = null;
				OnPropertyChanged(nameof(item_name));
				OnPropertyChanged(nameof(item_icon));
				OnPropertyChanged(nameof(should_show));
				OnPropertyChanged(nameof(label_color));
				OnPropertyChanged(nameof(is_viewable));
			}
		}

		public bool should_show_auto_toggle { get; set;}


		public InteractionType last_interaction { 
			get { return _last_interaction; }
			set
			{
				_last_interaction = value;
				OnPropertyChanged(nameof(last_interaction_text));
			} 
		}

		public string last_interaction_text {
			get {
				if (last_interaction == InteractionType.none)
					return string.Empty;

				// For example, scanned gives "Last SCANNED".
				return string.Format("Last {0}", last_interaction.ToString().ToUpperInvariant());
			}
		}
		/// <summary>
		/// With no item and missing_barcode "123", this gives "Not found: 123".
		/// </summary>
		public string item_name { get { return item == null ? Utilities.IsValid(missing_barcode) ? string.Format("Not found: {0}", missing_barcode) : "" : item.product; } }
		public string item_icon { get { return item?.example_image_url ?? ""; } }

		public bool should_show
		{
			get
			{ 
				return item != null || Utilities.IsValid(missing_barcode);
			}
		}

		/// <summary>
		/// Orange appears only when there is a barcode but no item.
		/// </summary>
		public Color label_color { get { return item == null && !string.IsNullOrEmpty(missing_barcode) ? UI.Orange : UI.Green; } }

		public bool is_viewable
		{
			get
			{
				// This is true even when there is neither an item nor a barcode, but in that case
				// should_show hides the whole card.
				return string.IsNullOrEmpty(missing_barcode);
			}
		}

		public string missing_barcode { 
			get { return _missing_barcode; } 
			set
			{
				_missing_barcode = value;
				OnPropertyChanged(nameof(item_name));
				OnPropertyChanged(nameof(should_show));
				OnPropertyChanged(nameof(label_color));
				OnPropertyChanged(nameof(is_viewable));
			}
		}

		public bool is_auto_detail { get; set; } = true;
	}
}
