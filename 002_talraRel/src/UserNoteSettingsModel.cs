using System;
using System.Collections.Generic;

namespace talraRel
{
    public class UserNoteSettingsModel
    {
        /// <summary>
        /// If false, delete the notes button and show the default message--used for those that have ignored the postcard, etc
        /// </summary>
        public bool allow_user_note { get; set; }

        /// <summary>
        /// Used to create the category/subcategory buttons on the add note popup
        /// </summary>
        public List<UserNoteCategory> user_note_categories { get; set; }

        /// <summary>
        /// Displayed only if allow_user_note is false; will give the rep a take to take if they are still using a postcard
        /// </summary>
        public string user_note_message { get; set; }
    }

    public class UserNoteCategory
    {
        public string title { get; set; }

        /// <summary>
        /// Subcategories/deep links to a predefined type of user note.  Notice that index lets us know which subcategory was picked
        /// since the click listener is abstract. We don't send that as a part of the string because we need to know the type of json
        /// string to send, so it is important we just send a simple type string (string, int, bool, etc)
        /// </summary>
        public UserNoteSubcategory[] subcategories { get; set; }

        /// <summary>
        /// If any of these strings are found in the user's email and the user doesn't exist, we will remove that cat
        /// Vice-versa, if none of these strings are found but the user is an e-mail user, we will remove that cat	
        /// </summary>
        public string[] subcategory_shims { get; set; }

        /// <summary>
        /// Optional urgent message to show a user when they click on this category.  Leave as null to nullify.
        /// </summary>
        public string user_note_message { get; set; }
    }

    public class UserNoteSubcategory
    {
        public string index { get; set; }
        public string title { get; set; }
        public string payload_key { get; set; } //see UserNoteModel.PayloadKey for each definition

        /// <summary>
        /// Subcategories are equal when title and index match; payload_key is ignored. Two nulls
        /// are equal, one null is not.
        /// </summary>
        public class DefaultComparer : EqualityComparer<UserNoteSubcategory>
        {
            public override bool Equals(UserNoteSubcategory x, UserNoteSubcategory y)
            {
                if (x == null || y == null)
                    return (x == null && y == null);

                return (x.title == y.title && x.index == y.index);
            }

            public override int GetHashCode(UserNoteSubcategory obj)
                => obj == null ? 0 : (obj.title?.GetHashCode() ?? 0) ^ (obj.index?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// Without a payload key the payload is empty. Otherwise it sends the title under the
        /// subcategory title key and the index under the subcategory's own key, so the receiver
        /// learns which subcategory was picked.
        /// </summary>
        public KeyValuePair<string, string>[] AsPayload => !payload_key.IsValid() ? Array.Empty<KeyValuePair<string, string>>() : new[]
        {
            new KeyValuePair<string, string>(UserNoteModel.PayloadKey.Subcategory.SUBCATEGORY_TITLE, title),
            new KeyValuePair<string,string>(payload_key, index)
        };
    }
}
