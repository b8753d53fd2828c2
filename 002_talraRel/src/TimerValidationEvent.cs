/*
 * Records one timer validation event: its time, whether the timer started, a reason and reason
 * text.
 */
using System;
namespace talraRel
{
	public class TimerValidationEvent
	{
		public DateTime event_time { get; set; }
		public bool timer_started { get; set; }
		public TimerValidationEventReason event_reason { get; set; }
		public string reason_text { get; set; }
	}
}
