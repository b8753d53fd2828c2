/*
 * Holds one message-history entry between rep and client and derives what a Xamarin.Forms chat
 * view shows for it. The deciding rule is is_user_message: inbound note types, or ticket and chat
 * notes without created_by, count as the user's own, and that choice drives the heading, initials,
 * bubble colour, alignment, column widths and the unread flag. Properties marked JsonIgnore are
 * computed or local-only and are left out of Newtonsoft.Json serialization. Payload values are
 * read from converted_payload by the keys in PayloadKey, and the action lists filter
 * UserNoteAction.Actions through each action's availability check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using Survey.Helper;
using Plugin.Connectivity.Abstractions;
using Plugin.Connectivity;

namespace talraRel
{
    /// <summary>
    /// Model for interactions between rep and client (including notes, push notifications, and sms text messages)
    /// </summary>
    public class UserNoteModel
    {

        public string _id { get; set; }
        public string user_id { get; set; }
        /// <summary>
        /// is_user_message consults this only for ticket and chat notes; every other type is
        /// classed by note_type alone.
        /// </summary>
        public string created_by { get; set; }  //If null, message is an inbound reply
        public string author { get; set; }
        /// <summary>
        /// Matched against fixed strings in icon_file and is_user_message; an unknown type gets the
        /// note icon and is not treated as the user's message.
        /// </summary>
        public string note_type { get; set; }
        public string text { get; set; }
        public string twilio_message_id { get; set; }
        public int index { get; set; }
        public DateTime timestamp { get; set; }
        public string note_category { get; set; }
        public List<string> attachments { get; set; }
        public string referenced_note_id { get; set; }


        [JsonIgnore]
        public string referenced_note_message { get; set; }

        [JsonIgnore]
        public bool is_replying { get; set; }

        [JsonIgnore]
        public bool IsTruncated { get; set; }

        [JsonIgnore]
        public List<string> local_attachments { get; set; } //fully qualified paths of local images

        /// <summary>
        /// Serialized key/value pairs read through GetPayload; with duplicate keys the first pair
        /// wins.
        /// </summary>
        public KeyValuePair<string, string>[] converted_payload { get; set; }

        /// <summary>
        /// Never true for the user's own messages; a timestamp of Unspecified kind is treated as
        /// local time by ToUniversalTime before the comparison.
        /// </summary>
        [JsonIgnore]
        public bool is_new => !is_user_message && timestamp.ToUniversalTime() > Helpers.Settings.LastMessageReadTime;

        [JsonIgnore]
        public bool last_in_group { get; set; }

        /// <summary>
        /// The rectangle's height shrinks from 1.01 to 0.501 when this note is the last in its
        /// group.
        /// </summary>
        [JsonIgnore]
        public Rectangle line_bounds => new Rectangle(22.5, -0.01, 1, last_in_group ? 0.501 : 1.01);

        [JsonIgnore]
        public string icon_file
        {
            // The name is base icon, then "New" when unread, then ".png": an unread outbound push
            // gives "messageHistoryPushIconNew.png"; inbound types never get the suffix, since
            // is_new excludes user messages.
            get
            {
                var icon = "";
                switch (note_type)
                {
                    case "note":
                        icon = "messageHistoryNoteIcon";
                        break;
                    case "email":
                    case "email_inbound":
                        icon = "messageHistoryEmailIcon";
                        break;
                    case "sms":
                    case "sms_inbound":
                        icon = "messageHistorySMSIcon";
                        break;
                    case "push":
                    case "push_inbound":
                        icon = "messageHistoryPushIcon";
                        break;
                    case "zendesk_ticket":
                        icon = "messageHistoryTicketIcon";
                        break;
                    case "twilio_chat":
                        icon = "messageHistoryChatIcon";
                        break;
                    default:
                        icon = "messageHistoryNoteIcon";
                        break;
                }

                if (is_new)
                    icon += "New";

                icon += ".png";
                return icon;
            }
        }


        [JsonIgnore]
        public bool is_user_message
        {
            get
            {
                return (note_type == "email_inbound" || note_type == "sms_inbound"
                    || note_type == "push_inbound"
                    || (note_type == "zendesk_ticket" && created_by == null)
                    || (note_type == "twilio_chat" && created_by == null));
            }
        }


        [JsonIgnore]
        public string author_first
        {
            get
            {
                if (String.IsNullOrEmpty(author))
                    return author;

                if (is_user_message)
                    return "";  //stop from showing initials if this is an inbound message

                // Splitting into at most two parts at the first space returns only the first word,
                // e.g. "Ann Marie Lee" gives "Ann".
                var split = author.Split(new char[] { ' ' }, 2);

                if (split.HasItems() && split[0] != null)
                    return split[0];

                return author;
            }
        }


        [JsonIgnore]
        public string message_popup_header
        {
            get
            {
                // Underscores become spaces before title-casing, so "push_inbound" is cased as
                // "push inbound"; user messages give an empty author_first and hence a null
                // header.
                if (!String.IsNullOrEmpty(author_first) && !String.IsNullOrEmpty(note_type))
                    return $"{Utilities.ToTitleCase(note_type.Replace("_", " "))} from {author_first}";

                return null;
            }
        }


        [JsonIgnore]
        public bool under_message_text_visible
        {
            get
            {
                // The strip under a bubble shows when there is a name to show, the note is not the
                // user's, or there are attachments or a quoted note.
                return author_first.IsValid() || !is_user_message || attachments.HasItems() || referenced_note_message.IsValid();
            }
        }


        [JsonIgnore]
        public bool under_message_separator_visible
        {
            get
            {
                return author_first.IsValid() && (referenced_note_message.IsValid() || attachments.HasItems());
            }
        }


        [JsonIgnore]
        public bool under_message_separator2_visible
        {
            get
            {
                return referenced_note_message.IsValid() && attachments.HasItems();
            }
        }


        [JsonIgnore]
        public string author_initials
        {
            get
            {
                // "SR" is the fallback: "ann lee" gives "AL", "Cher" gives "C", and " Lee" splits
                // into "" and "Lee", fails both checks and gives "SR".
                if (String.IsNullOrEmpty(author))
                    return "SR";


                var split = author.Split(new char[] { ' ' }, 2);

                if (split.HasItems() && split.Count() > 1 && split[0].Length > 0 && split[1].Length > 0)
                    return split[0]?.ToUpper()?.Substring(0, 1) + split[1]?.ToUpper()?.Substring(0, 1);

                if (split.HasItems() && split[0].Length > 0)
                    return split[0]?.ToUpper()?.Substring(0, 1);
                

                return "SR";
            }
        }


        [JsonIgnore]
        public FormattedString formatted_text
        {
            get
            {
                FormattedString f_text = new FormattedString();
                // The user's own messages are labelled "You said:"; others use the author's first
                // name, falling back to the "Fieldwork rep" label when it is empty.
                if (is_user_message)
                {
                    f_text.Spans.Add(new Span { Text = "You said: ", FontAttributes = FontAttributes.Bold, FontFamily = UI.FontRegularBold, ForegroundColor = UI.Highlight });
                }
                else
                {
                    f_text.Spans.Add(new Span { Text = $"{author_first.OnNullOrEmpty("Fieldwork rep")} said: ", FontAttributes = FontAttributes.Bold, FontFamily = UI.FontRegularBold, ForegroundColor = UI.Highlight });
                }
               
                f_text.Spans.Add(new Span { Text = text, FontAttributes = FontAttributes.None, FontFamily = UI.FontRegular, ForegroundColor = UI.Black });
                return f_text;
            }
        }


        [JsonIgnore]
        public string text_trimmed
        {
            get
            {
                // Texts under 500 characters are returned unchanged; longer ones are cut to 500
                // characters plus "...", so a 600-character text becomes 503.
                if (text == null || text.Length < 500)
                    return text;

                return text?.Substring(0, 500) + "...";
            }
        }


        [JsonIgnore]
        public DateTime local_timestamp
        {
            get
            {
                return timestamp.ToLocalTime();
            }
        }


        [JsonIgnore]
        public bool is_uploading
        {
            get; set;
        }


        [JsonIgnore]
        public bool is_failed_upload
        {
            get; set;
        }


        [JsonIgnore]
        public string upload_status_icon
        {
            get
            {
                // Uploading takes precedence over a failed upload when both flags are set.
                if (is_uploading)
                    return "smallUpload.png";
                else if (is_failed_upload)
                    return "smallError.png";
                else
                    return "";
            }
        }


        [JsonIgnore]
        public float layout_opacity
        {
            get
            {
                // Notes still uploading or that failed to upload are drawn at 30% opacity.
                if(is_uploading || is_failed_upload)
                {
                    return 0.3f;
                }
                else
                {
                    return 1;
                }
            }
        }


        [JsonIgnore]
        public string attachments_message
        {
            get
            {
                if (attachments.HasItems())
                    return $"{attachments.Count} File(s) Attached";
                else
                    return "";
            }
        }


        [JsonIgnore]
        public Color chat_bubble_color
        {
            get
            {
                return is_user_message ? UI.MessageSent : UI.MessageReceived;
            }
        }


        [JsonIgnore]
        public LayoutOptions chat_bubble_horizontal_options
        {
            get
            {
                return is_user_message ? LayoutOptions.End : LayoutOptions.Start;
            }
        }


        /// <summary>
        /// The three columns place the fixed 80-unit middle column: user messages get 20 units on
        /// the left and a star column on the right, others the reverse.
        /// </summary>
        [JsonIgnore]
        public GridLength chat_bubble_first_col_width
        {
            get
            {
                return is_user_message ? new GridLength(20, GridUnitType.Absolute) : new GridLength(1, GridUnitType.Star);
            }
        }

        [JsonIgnore]
        public GridLength chat_bubble_second_col_width
        {
            get
            {
                return new GridLength(80, GridUnitType.Absolute);
            }
        }


        [JsonIgnore]
        public GridLength chat_bubble_third_col_width
        {
            get
            {
                return is_user_message ? new GridLength(1, GridUnitType.Star) : new GridLength(20, GridUnitType.Absolute);
            }
        }


        /// <summary>
        /// Key names looked up through GetPayload and HasPayload on converted_payload.
        /// </summary>
        public class PayloadKey
        {
            public const string CONFIRMATION_BATCH_ID = "confirmation_batch_id";
            public const string OFFER_BATCH_ID = "offer_batch_id";
            public const string NEW_ASSIGNMENTS_BATCH_ID = "new_batch_id";
            public const string MESSAGES_ACTION_TYPE = "MessagesActionType";
            public const string TYPE = "type";
            public const string RESPONSE_ID = "response_id";
            public const string PLACE_ID = "place_id";
            public const string SURVEY_ID = "survey_id";
            public const string PLACE_SURVEY_ID = "place_survey_id";
            public const string EXTERNAL_URL = "external_url";
            public const string ASSIGNMENT_ID = "assignment_id";

            public static class Subcategory
            {
                public const string SUBCATEGORY_TITLE = "subcategory_title";
                public const string ASSIGNED_SURVEYS = "subcategory_assigned_surveys";
                public const string ALL_SURVEYS = "subcategory_all_surveys";
            }

        }

        /// <summary>
        /// Both lists are rebuilt on every read; note_actions keeps only the actions flagged to
        /// always show, so it is a subset of other_actions.
        /// </summary>
        [JsonIgnore]
        public List<UserNoteAction> note_actions => (from x in UserNoteAction.Actions
                                                        where x.always_show_if_available && x.isAvailable(this)
                                                        select x).ToList();


        [JsonIgnore]
        public List<UserNoteAction> other_actions => (from x in UserNoteAction.Actions
                                                         where x.isAvailable(this)
                                                         select x).ToList();

        [JsonIgnore]
        public Color outline_color => is_replying ? UI.Highlight : Color.Transparent;

        public string GetPayload(string key)
        {
            // Returns an empty string, not null, for a missing payload, an invalid key or a key
            // that is absent.
            if (converted_payload == null || !key.IsValid() || !converted_payload.Any(x => x.Key == key)) return string.Empty;

            return converted_payload.FirstOrDefault(x => x.Key == key).Value?.ToString() ?? string.Empty;
        }
        /// <summary>
        /// True only when the key is present and its value passes IsValid.
        /// </summary>
        public bool HasPayload(string key)
        {
            return GetPayload(key).IsValid();
        }
    }
}
