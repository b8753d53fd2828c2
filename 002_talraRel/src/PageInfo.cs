/*
 * Plain data sent with page appear and disappear notifications: the page and its type, the data
 * the page reports about itself, and a restore priority. Both types format themselves as text for
 * logging.
 */
using System;
using Survey.Helper;

namespace talraRel
{
	public class PageInfo
	{
		public CustomPage page { get; set; }
		public Type pageType { get; set; }
		public PageData data { get; set; }
		public int priority { get; set; }

		/// <summary>
		/// True only when data exists and at least one of the three flags is set. A null data gives
		/// false.
		/// </summary>
		public bool is_notification { get { return data?.is_notification_survey == true || data?.is_notification_place == true || data?.is_recommended == true; } }

		public override string ToString()
		{
			// pageType must be set, because ToString is called on it directly. A null data prints
			// as empty.
			return string.Format("[PageInfo: pageType={0}, data={1}, priority={2}]", pageType.ToString(), data?.ToString(), priority);
		}
	}

	public class PageData
	{
		public string section_key { get; set; }
		public string survey_id { get; set; }
		public string place_id { get; set; }
		public string assignment_id { get; set; }

		public string question_id { get; set; }

		//Inventory Selection Pages
		public string item_product { get; set; }
		public string item_product_id { get; set; }
		public string item_brand { get; set; }
		public string item_store { get; set; }
		public bool is_inventory { get; set; }
		public bool is_legacy_inventory { get; set; }
		public bool is_recommended { get; set; }
		public bool is_notification_survey { get; set; }
		public bool is_notification_place { get; set; }

		public string[] pending_images { get; set; }

		//PopUp
		public bool open_example_responses { get; set; }

		public override string ToString()
		{
			// question_id and the two notification flags are left out of this text, and the images
			// appear only as a count, 0 when the array is null.
			var num_images = pending_images == null ? 0 : pending_images.Length;
			return string.Format("[PageData: section_key={0}, survey_id={1}, place_id={2}, assignment_id={3}, item_product={4}, item_brand={5}, item_store={6}, is_inventory={7}, is_legacy_inventory={8}, is_recommended={9}, images={10}, item_product_id={11}, open_example_responses={12}]",
								 section_key, survey_id, place_id, assignment_id, item_product, item_brand, item_store, is_inventory, is_legacy_inventory, is_recommended, num_images, item_product_id, open_example_responses);
		}
	}
}
