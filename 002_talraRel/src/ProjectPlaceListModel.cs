/*
 * Stores user notes on places per survey and defines the recommendation categories.
 * ProjectPlaceNotesListModel keeps all notes in one list and filters it by survey and place. It
 * persists through the inherited Save after each add or remove. Each note gets its own GUID when
 * constructed, and RemoveNote uses that GUID to pick the note. RecommendedCategories maps display
 * headings to explanatory text.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
    public class PlaceSummaryModel
    {
        public string place_id { get; set; }

        public string name { get; set; }

        public int store_number { get; set; }
    }

    public class ProjectPlaceNotesModel
    {
        public string survey_id { get; set; }

        public string place_id { get; set; }

        /// <summary>
        /// Filled by the constructor; outside this class it can only be read.
        /// </summary>
        public string note_id { get; private set; }

        public string note { get; set; }

        public ProjectPlaceNotesModel()
        {
            note_id = Guid.NewGuid().ToString();
        }

    }

    public class ProjectPlaceNotesListModel : Model
    {
        public List<ProjectPlaceNotesModel> notes { get; set; }

        public ProjectPlaceNotesListModel()
        {
            notes = new List<ProjectPlaceNotesModel>();
        }

        /// <summary>
        /// Matches both ids exactly, so a null survey_id matches only notes whose survey_id is also
        /// null. The result is a new list, so changing it does not touch notes.
        /// </summary>
        public List<ProjectPlaceNotesModel> GetNotes(string survey_id, string place_id)
        {
            return notes.AsNotNull().Where(x => x.survey_id == survey_id &&
                                                x.place_id == place_id)
                .ToList();
        }

        public async Task AddNote(string survey_id, string place_id, string note)
        {
            // A null or empty value in any argument adds nothing and skips the save.
            if (string.IsNullOrEmpty(survey_id) || string.IsNullOrEmpty(place_id) || string.IsNullOrEmpty(note))
            {
                return;
            }

            ProjectPlaceNotesModel placeNote = new ProjectPlaceNotesModel()
            {
                survey_id = survey_id,
                place_id = place_id,
                note = note
            };

            // notes has a public setter and may have been set to null, so it is re-created before
            // the add.
            if(notes == null )
            {
                notes = new List<ProjectPlaceNotesModel>();
            }

            notes.Add(placeNote);

            await Save(runAsync: true, archive: false, sourceFile: null, task_identifier: null);
        }

        public async Task RemoveNote(string survey_id, string place_id, string note_id)
        {
            if (string.IsNullOrEmpty(survey_id) || string.IsNullOrEmpty(place_id) || string.IsNullOrEmpty(note_id) || !notes.HasItems())
            {
                return;
            }

            // Removes every note matching all three ids; if none match, the list is unchanged but
            // is still saved.
            notes.RemoveAll(x=> x.survey_id == survey_id && x.place_id == place_id && x.note_id == note_id);
            await Save(runAsync: true, archive: false, sourceFile: null, task_identifier: null);
        }
    }

    public static class RecommendedCategories
    {
        public const string PREVIOUSLY_VISITED = "previously_visited";
        public const string ASSIGNMENT_AT_STORE = "assignment_at_store";
        public const string NEARBY = "nearby";
        public const string NONE = "none";

        public const string PREVIOUSLY_VISITED_PRETTY = "PREVIOUSLY VISITED";
        public const string ASSIGNMENT_AT_STORE_PRETTY = "OTHER PROJECT ASSIGNMENT AT STORE";
        public const string NEARBY_PRETTY = "NEARBY STORES";

        /// <summary>
        /// Expects the _PRETTY heading, not the raw key: any other value, including raw keys such
        /// as "nearby", returns null.
        /// </summary>
        public static string GetDescriptionForPrettyCategory(string category)
        {
            switch(category)
            {
                case ASSIGNMENT_AT_STORE_PRETTY: return "These stores were recommended because you have another project already assigned to you at them.";
                case NEARBY_PRETTY: return "These stores were recommended because they are located nearby.";
                case PREVIOUSLY_VISITED_PRETTY: return "These stores were recommended because you have previously visited them for us.";
                default: return null;
            }
        }
    }
}
