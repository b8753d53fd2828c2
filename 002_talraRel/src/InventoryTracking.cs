/*
 * Times one inventory session and reports summary figures when it ends. Start stores the survey,
 * stamps the start time and creates a TimeTrackingHelper whose callback sends timing to
 * App.GAHelper. Track makes an item the active one, and ClearActive moves the previous active item
 * into entries with its elapsed span. Stop ends the session and sends an "Inventory"/"Ended" event
 * with survey and place ids, the count of distinct products, answered questions and average
 * seconds per item. All state is static, so only one session exists per process.
 */
using System;
using Survey.Helper;
using System.Linq;
using System.Collections.Generic;

namespace talraRel
{
	public class InventoryTracking
	{
		private class InventoryTrackingEntry
		{
			public DateTime start_time { get; set; }
			public TimeSpan entry_span { get; set; }
			public InventoryItemModel item { get; set; }

			public InventoryTrackingEntry()
			{
				start_time = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Created lazily by ClearActive and reset to null by Stop, so each session starts with an
		/// empty list.
		/// </summary>
		static List<InventoryTrackingEntry> entries;
		static InventoryTrackingEntry activeEntry;

		static SurveyModel activeSurvey;
		static TimeTrackingHelper trackingHelper;

		static DateTime startTime;
		static DateTime endTime;

		public static void Track(InventoryItemModel item)
		{
			if (item == null)
				return;

			// The item being replaced is stored with its duration before the new one becomes
			// active.
			ClearActive();

			activeEntry = new InventoryTrackingEntry { item = item };
		}

		public static void Start(SurveyModel survey)
		{
			// Starting while a session runs ends that session first, so its summary is reported
			// for the old survey before activeSurvey is overwritten.
			if (trackingHelper != null)
				Stop();

			activeSurvey = survey;
			startTime = DateTime.UtcNow;
			Log.Write("InventoryTracking.Start()-> Inventory Started {0}-{1}", survey?._id, survey?.place?._id);

			trackingHelper = new TimeTrackingHelper((time) => {
				App.GAHelper?.TrackTiming("InventoryTracking", time, "Start", null, new CustomDimension[] { new CustomDimension(CustomDimensionType.place_id, survey?.place?._id), new CustomDimension(CustomDimensionType.survey_id, survey?._id) });
			});
		}

		public static void Stop()
		{
			// A non-null trackingHelper is what marks a running session, so Stop without Start
			// does nothing.
			if (trackingHelper == null)
				return;

			// Moves the last active item into entries so it counts in the totals.
			ClearActive();

			endTime = DateTime.UtcNow;

			trackingHelper.Dispose();
			trackingHelper = null;

			var uniqueItems = 0;
			var answeredQuestions = 0;
			var avgSecondsPerItem = 0.0;

			var qCount = activeSurvey?.sections.FirstOrDefault(x => x.is_inventory)?.visible_questions.AsNotNull().Count(x => x.response_type != "readonly") ?? 0;

			if (entries != null && activeSurvey != null)
			{
				// Entries with no product name are dropped, and repeated visits to the same
				// product count once.
				var list = entries.Where(x => !string.IsNullOrEmpty(x.item.product)).DistinctBy(x => x.item.product).ToList();
				uniqueItems = list.Count();
				answeredQuestions = list.Sum(x =>
				{
					if (x.item.answers == null)
						return 0;

					// An answer counts if its value is non-empty and not "readonly", or if it has
					// data, or if valueToStringArray.HasItems() holds.
					return x.item.answers.Count(answer => answer != null && (!(answer.value == null || string.IsNullOrEmpty(answer.value.ToString()) || answer.value.ToString() == "readonly") || (answer.data != null || answer.valueToStringArray.HasItems())));
				});

				// For example, 300 seconds between Start and Stop over 4 distinct products gives
				// 75.
				avgSecondsPerItem = (endTime - startTime).TotalMilliseconds / 1000.0 / uniqueItems;
			}

			Log.Write("InventoryTracking.Stop()-> Inventory Stopped {0}-{1}", activeSurvey?._id, activeSurvey?.place?._id);
			TrackingHelper.TrackEvent("Inventory", "Ended", null, new System.Collections.Generic.Dictionary<string, string> {
				{ "survey_id", activeSurvey?._id }, { "place_id", activeSurvey?.place?._id },
				{ "unique_items", uniqueItems.ToString() }, { "answered_questions", answeredQuestions.ToString() }, { "avg_seconds_per_item", avgSecondsPerItem.ToString() }
			}, answeredQuestions);

			entries = null;
			activeEntry = null;
		}

		private static void ClearActive()
		{
			if (entries == null)
				entries = new List<InventoryTrackingEntry>();

			if (activeEntry != null)
			{
				activeEntry.entry_span = DateTime.UtcNow - activeEntry.start_time;
				entries.Add(activeEntry);
				activeEntry = null;
			}
		}
	}
}
