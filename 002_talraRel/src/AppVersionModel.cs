/*
 * Converts a version string to a System.Version by trying a direct parse, then a cleaned copy with
 * any bracketed part split out, and finally falling back to version 0.0. The model class itself
 * holds the version values only as strings.
 */
using System;
using System.Text.RegularExpressions;
using Survey.Helper;


namespace talraRel
{
    public class AppVersionModel : Model
    {
        public string deprecated_version { get; set; }
        public string defunct_version { get; set; }
        public string current_ios_version { get; set; }
        public string current_android_version { get; set; }


        public static Version GetVersion(string stringVersion)
        {
            Version parsedVersion = null;
            System.Version.TryParse(stringVersion, out parsedVersion);
            if (parsedVersion != null)
            {
                return parsedVersion;
            }
            // Every 'v' becomes a space, not just a leading one, and the result is trimmed, so
            // "v1.2.3 (45)" becomes "1.2.3 (45)".
            stringVersion = stringVersion.OnNullOrEmpty("").Replace('v', ' ').Trim();
            MatchCollection collection = Regex.Matches(stringVersion, @"(.*?)\((.*?)\)");
             if (collection.Count > 0)
            {
                for(int i = 0; i < collection.Count; i++)
                {
                    Match m = collection[i];
                    if(m.Groups.Count > 0)
                    {
                        // Group 0 is the whole match, followed by the text before the parentheses
                        // and then the text inside them. For "1.2.3 (45)" the whole match fails to
                        // parse, so group 1 yields 1.2.3.
                        for (int j = 0; j < m.Groups.Count; j++)
                        {
                            string value = m.Groups[j].Value?.Replace('(',' ').Replace(')',' ').Trim();
                            Version.TryParse(value, out parsedVersion);
                            if (parsedVersion != null)
                            {
                                return parsedVersion;
                            }
                        }
                    }
                }
            }
            return new Version();
        }
        
    }
}
