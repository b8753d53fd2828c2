using System;

namespace talraRel
{
    /// <summary>
    /// Base for actions on a single assignment, the assignment twin of SurveyPlaceAction.
    /// </summary>
    public abstract class AssignmentAction : Helpers.ContextAction<AssignmentModel>
    {
        /// <summary>
        /// Positions older than this are treated as stale and refreshed before a visit.
        /// </summary>
        protected static readonly TimeSpan STALE_TIME_SPAN = TimeSpan.FromMinutes(5);
        protected static readonly int RESOLVE_POSITION_TIMEOUT_MS = 5000;
    }
}
