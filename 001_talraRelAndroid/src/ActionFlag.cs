namespace talraRel.Android
{
	/// <summary>
	/// Notification ids and pending-intent request codes of the scheduled services. Notification
	/// ids 50 to 57 belong to NotificationUtils and UploadService.
	/// </summary>
	public enum ActionFlag
	{
		SyncToServerNotification = 58,
		ServiceDailySchedule = 67,
	}
}
