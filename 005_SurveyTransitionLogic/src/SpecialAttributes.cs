/*
 * Holds the attribute key string reserved for an assignment's visit number.
 */
using Survey.Helper;
 
 
 

namespace Survey.TransitionLogic
{
    public static class SpecialAttributes
    {
        public const string AssignmentVisitNumber = "visit_number";
    }

}
