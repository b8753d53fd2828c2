/*
 * Extends SurveyPlaceContext with a show_reward flag and two delegate types that take a
 * PlaceContext, one of them returning a Task.
 */
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
    public class PlaceContext : SurveyPlaceContext
    {
        public delegate Task AsyncDelegate(PlaceContext context);
        public delegate void Delegate(PlaceContext context);

        public bool show_reward
        {
            get
            {
                // True only for a valid place whose own positive reward differs from the survey's,
                // e.g. 500 against 300 cents gives true, 300 against 300 gives false.
                return survey_place != null 
                    && survey_place.IsValid() 
                    && survey_place.place.reward_cents > 0 
                    && (survey_place.place.reward_cents != survey_place.survey.reward_cents);
            }
        }

        public PlaceContext(SurveyPlace surveyPlace) : base(surveyPlace)
        {
        }
    }
}
