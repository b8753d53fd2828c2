namespace talraRel
{
    /// <summary>
    /// Values are implicit, 0 to 8, so reordering changes the number of any status stored as an
    /// int.
    /// </summary>
    public enum AssignmentStatus
    {
        requested,
        assigned,
        in_progress,
        failed,           
        under_review,         
        pending,              
        approved,             
        visit_finished,       
        expired               
    }

    /// <summary>
    /// These types are just AssignmentSslotModel.type strings that are magical somehow. If you want to add a new string here,
    /// I recommend looking at the AssignmentSlotModel and ensuring it was actually parsed from the API.
    /// </summary>
    public static class PresenceType
    {
        /// <summary>
        /// Compared as plain strings, so case and spelling must match exactly.
        /// </summary>
        public const string NONE = "none";
        public const string IN_STOCK = "in_stock";
        public const string OUT_OF_STOCK = "out_of_stock";
        public const string NOT_CARRIED = "not_carried";
    }

    public enum FavoritePlaceReason
    {
        user_selected,
        app_suggested,
        nearby
    }
}
