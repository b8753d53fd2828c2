/*
 * Records one geofence enter or exit event with its time and reason.
 */
using System;
namespace talraRel
{
	public class GeofenceValidationEvent
	{
		public DateTime event_time { get; set; }
		public bool is_enter_event { get; set; }
		public GeoValidationEventReason event_reason { get; set; }
	}
}
