/*
 * Reads license or ID card data into named fields in three stages. A 21-character header gives the
 * separator characters and the number of subfile entries, and the subfile designator gives the
 * card type and the main subfile size. The main subfile, cut off at the first segment terminator,
 * is then split into elements keyed by three-letter codes. Parse drives the stages in order,
 * because each private step reads state that an earlier step stored in the private JsonIgnore
 * properties. A failed check stores a message in error and returns early.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace talraRel
{
    public class LicenseDataModel
    {
        /// <summary>
        /// This is parse state kept between steps and left out of JSON, so only the card fields
        /// below are serialised.
        /// </summary>
        [JsonIgnore] private string header { get; set; }
        [JsonIgnore] private string subfile_designator { get; set; }
        [JsonIgnore] private string main_subfile { get; set; }
        [JsonIgnore] private char element_seperator { get; set; }
        [JsonIgnore] private char record_seperator { get; set; }
        [JsonIgnore] private char segment_terminator { get; set; }
        [JsonIgnore] private int number_entries { get; set; }
        [JsonIgnore] private int main_subfile_size_bytes { get; set; }

        public string id_number { get; set; }
        public DateTime expiration_date { get; set; }
        public string family_name { get; set; }
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public DateTime date_of_birth { get; set; }
        public string address { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postal_code { get; set; }
        public string country { get; set; }
        public bool? family_name_truncated { get; set; }
        public bool? first_name_truncated { get; set; }
        public bool? middle_name_truncated { get; set; }
        public DateTime under_18_until { get; set; }
        public bool is_drivers_license { get; set; }
        /// <summary>
        /// The initial value "Not yet parsed" makes is_ok read false before Parse runs. Parse
        /// clears it, and each early exit sets it again.
        /// </summary>
        [JsonIgnore] public string error { get; private set; } = "Not yet parsed";
        [JsonIgnore] public bool is_ok => string.IsNullOrEmpty(error);


		/// <summary>
		/// Fields from an earlier call are not reset, so an element missing from the new data keeps
		/// its old value.
		/// </summary>
		public void Parse(string data)
        {
            error = null;
            string raw = data == null ? null : string.Copy(data);

            if (String.IsNullOrEmpty(raw))
            {
                error = "Empty string passed in for data";
                return;
            }
            // 31 is the 21-character header plus one 10-character designator entry, the least that
            // holds a single subfile.
            if (raw.Length < 31)
            {
                error = "String not long enough to be proper License data";
                return;
            }
            if (raw[0] != '@')
            {
                error = "Compliance character not found";
                return;
            }
            // The header spans indexes 0 to 20, and ParseHeader reads the separators and entry
            // count from it, so it must run before any step below.
            header = raw.Substring(0, 21);
            ParseHeader();
            raw = raw.Substring(21);
            // Now at beginning of subfile(s)
            if (raw.Substring(0, 2) != "DL" && raw.Substring(0, 2) != "ID" ||
                number_entries == 0)
            {
                error = "License data not found";
                return;
            }
            // Each designator entry is 10 characters, so an entry count of "02" gives a
            // 20-character designator. ParseSubfileDesignator reads only the first entry.
            subfile_designator = raw.Substring(0, 10 * number_entries);
            ParseSubfileDesignator();
            if (main_subfile_size_bytes == 0)
            {
                error = "License data not found";
                return;
            }
            // Get to the main subfile
            raw = raw.Substring(10 * number_entries);
            // The main subfile runs up to the first segment terminator and must begin with the
            // same type, DL or ID, as the first designator entry.
            main_subfile = raw.Substring(0, raw.IndexOf(segment_terminator));
            if (main_subfile.Substring(0, 2) != (is_drivers_license ? "DL" : "ID"))
            {
                error = "License data not found";
                return;
            }
            ProcessMainSubfile();
        }

        private void ParseHeader()
        {
            // Note that header.Substring(0,1) is just the '@' char added to match all integers offsets
            element_seperator = header[1];
            record_seperator = header[2];
            segment_terminator = header[3];
            // Characters 19 and 20 hold the entry count, so "01" gives 1. A non-numeric value
            // leaves number_entries unchanged, which is 0 on a new instance, and Parse then
            // reports missing data.
            if (int.TryParse(header.Substring(19, 2), out var ctySubfileTable))
            {
                number_entries = ctySubfileTable;
            }
        }

        private void ParseSubfileDesignator()
        {
            is_drivers_license = subfile_designator.Substring(0, 2) == "DL";
            // Characters 6 to 9 of the first entry are read as the main subfile size, and
            // characters 2 to 5 are skipped. On a new instance, a value of 0 or non-numeric text
            // makes Parse stop.
            if (int.TryParse(subfile_designator.Substring(2 + 4, 4), out var length))
            {
                main_subfile_size_bytes = length;
            }
        }

        private void ProcessMainSubfile()
        {
            // This drops the two-character type, so "DLDAQ12345" followed by a separator yields
            // "DAQ12345" as the first element.
            string[] data = main_subfile.Substring(2).Split(element_seperator);
            foreach (string s in data)
            {
                string str = s?.Trim();
                // The three-letter code comes from the untrimmed element, while the value is cut
                // from the trimmed one. Elements shorter than three characters and unknown codes
                // fall through to default and are ignored.
                string info = s != null && s.Length >= 3 ? s.Substring(0, 3) : null;
                switch (info)
                {
                    // DCA - DDK is reused by several card types: Personal Details
                    // DDA - DDl is reused by several card types: Jurisdiction Specific
                    case "DAQ":
                        // Customer ID
                        id_number = str.Substring(3);
                        break;
                    // Dates may be month-first or year-first: "01311990" parses as MMddyyyy to 31
                    // January 1990, and "19900131" as yyyyMMdd. Text matching neither format
                    // leaves the property unchanged.
                    case "DBA":
                        // Expiration Date
                        if (DateTime.TryParseExact(
                            str.Substring(3),
                            new string[] { "MMddyyyy", "yyyyMMdd" },
                            new CultureInfo("en-US"),
                            DateTimeStyles.None, out var expiration_date))
                        {
                            this.expiration_date = expiration_date;
                        }
                        break;
                    case "DCS":
                        family_name = str.Substring(3);
                        break;
                    case "DAC":
                        first_name = str.Substring(3);
                        break;
                    case "DAD":
                        middle_name = str.Substring(3);
                        break;
                    case "DBB":
                        // Birth date
                        if (DateTime.TryParseExact(
                            str.Substring(3),
                            new string[]{ "MMddyyyy", "yyyyMMdd" },
                            new CultureInfo("en-US"),
                            DateTimeStyles.None, out var date_of_birth))
                        {
                            this.date_of_birth = date_of_birth;
                        }
                        break;
                    case "DAG":
                        address = str.Substring(3);
                        break;
                    case "DAI":
                        city = str.Substring(3);
                        break;
                    case "DAJ":
                        state = str.Substring(3);
                        break;
                    case "DAK":
                        postal_code = str.Substring(3);
                        break;
                    case "DCG":
                        country = str.Substring(3);
                        break;
                    // A fourth character of T means truncated, N means not truncated, and anything
                    // else stores null. DDF and DDG below follow the same rule.
                    case "DDE":
                        //Family name truncation
                        if (str[3] == 'T')
                        {
                            family_name_truncated = true;
                        }
                        else if (str[3] == 'N')
                        {
                            family_name_truncated = false;
                        }
                        else
                        {
                            family_name_truncated = null;
                        }
                        break;
                    case "DDF":
                        // First name truncation
                        if (str[3] == 'T')
                        {
                            first_name_truncated = true;
                        }
                        else if (str[3] == 'N')
                        {
                            first_name_truncated = false;
                        }
                        else
                        {
                            first_name_truncated = null;
                        }
                        break;
                    case "DDG":
                        // Middle name truncation
                        if (str[3] == 'T')
                        {
                            middle_name_truncated = true;
                        }
                        else if (str[3] == 'N')
                        {
                            middle_name_truncated = false;
                        }
                        else
                        {
                            middle_name_truncated = null;
                        }
                        break;
                    case "DAH":
                        address2 = str.Substring(3);
                        break;
                    // This uses the same two date formats as the expiration and birth dates, and a
                    // failed parse likewise keeps the old value.
                    case "DDH":
                        // Under 18 until
                        if (DateTime.TryParseExact(
                            str.Substring(3),
                            new string[] { "MMddyyyy", "yyyyMMdd" },
                            new CultureInfo("en-US"),
                            DateTimeStyles.None, out var under_18_until))
                        {
                            this.under_18_until = under_18_until;
                        }
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
