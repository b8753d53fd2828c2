/*
 * Holds one barcode scan result and the text recognized around it, and turns both into answer
 * models. SurveyBarcode keeps the symbology, raw and decoded data, image name, bounds and
 * recognized text. RecognizedPriceStrings runs three regex passes over that text to collect price
 * candidates as dot-decimal strings. AsBarcodeAnswer and AsRecognizedTextAnswer build new answer
 * objects on each read and map Xamarin.Forms Rectangle bounds through BoundsAnswer.FromForms.
 */
using talraRel;
using Newtonsoft.Json;
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace talraRel.Controls
{
    public class SurveyBarcode
    {
        public SurveySymbology Symbology { get; set; }

        /// <summary>
        /// Raw underlying representation of the data contained in the barcode.
        /// </summary>
        public byte[] RawData { get; set; }

        public string Data { get; set; }

        public string ImageName { get; set; }

        public List<SurveyTextRecognition> RecognizedText { get; set; }

        public Rectangle Bounds { get; set; }

        /// <summary>
        /// Returns null, not an empty list, when there is no recognized text. Entries with a null
        /// or empty Value are skipped, and one text can feed all three passes, so a single string
        /// may yield several candidates.
        /// </summary>
        public List<string> RecognizedPriceStrings
        {
            get
            {
                if (RecognizedText.HasItems() == false) return null;
                var result = new List<string>();
                foreach (var text in RecognizedText)
                {
                    if (string.IsNullOrEmpty(text?.Value))
                        continue;
                    // Matches a number with one or two decimals after a comma or dot that is not
                    // followed by an ounce unit, so "3,49 each" gives "3.49" while "16.5 oz" gives
                    // nothing.
                    if (Regex.IsMatch(text.Value, @"(\d+[\.\,]\d{1,2})(?!\d*\s?oz)(?!\d*\s?Oz)(?!\d*\s?OZ)(?!\d*\s?ounces)(?!\d*\s?Ounces)"))
                    {
                        var matches = Regex.Matches(text.Value, @"(\d+[\.\,]\d{1,2})(?!\d*\s?oz)(?!\d*\s?Oz)(?!\d*\s?OZ)(?!\d*\s?ounces)(?!\d*\s?Ounces)");
                        foreach (Match m in matches)
                        {
                            if (m == null || m.Groups.Count == 0)
                                continue;
                            // Every group is added, including group 0, which is the whole match.
                            foreach (Group g in m.Groups)
                                result.Add(Utilities.OnNull(g.Value).Replace(",", "."));
                        }
                    }

                    // 6 / 6.00 type price
                    if (Regex.IsMatch(text.Value, @"(\d+\s?\/\s?\$?\s?\d+[\.\,]\d{1,2})"))
                    {
                        var matches = Regex.Matches(text.Value, @"(\d+\s?\/\s?\$?\s?\d+[\.\,]\d{1,2})");
                        foreach (Match m in matches)
                        {
                            if (m == null || m.Groups.Count == 0)
                                continue;
                            foreach (Group g in m.Groups)
                            {
                                var vals = Utilities.OnNull(g.Value).Split('/');
                                if (vals.Count() == 2)
                                {
                                    var per = vals[0].Trim();
                                    var price = vals[1].Trim().Replace("$", "").Replace(",", ".");
                                    // Gives a per-unit price from a multi-buy. "3 / 10.00" splits
                                    // into "3" and "10.00", and 10 / 3 is formatted as "3.33". A
                                    // count that is not an int or a price that is not a double is
                                    // dropped.
                                    if (int.TryParse(per, out var per_i) && double.TryParse(price, out var price_d))
                                    {
                                        result.Add((price_d / per_i).ToString("0.##"));
                                    }
                                }
                            }
                        }
                    }

                    // 70 ¢ type price
                    if (Regex.IsMatch(text.Value, @"(\d{2}\s?¢)"))
                    {
                        // Only exactly two digits before the cent sign are taken, so "70 ¢"
                        // becomes "0.70" and "5¢" is not matched.
                        var matches = Regex.Matches(text.Value, @"(\d{2}\s?¢)");
                        foreach (Match m in matches)
                        {
                            if (m == null || m.Groups.Count == 0)
                                continue;
                            foreach (Group g in m.Groups)
                                result.Add("0." + Utilities.OnNull(g.Value).Replace("¢", "").Trim());
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Built anew on each access. RecognizedText goes through AsNotNull, and its null entries
        /// are filtered out before each one is converted.
        /// </summary>
        public BarcodeAnswer AsBarcodeAnswer
        {
            get => new BarcodeAnswer
            {
                data = Data,
                symbology = Symbology.ToString(),
                recognized_text = RecognizedText.AsNotNull()
                    .Where(x => x != null).Select(x => x.AsRecognizedTextAnswer).ToList(),
                image_name = ImageName,
                bounds = BoundsAnswer.FromForms(Bounds)
            };
        }
    }

    public class SurveyTextRecognition
    {
        public string Value { get; set; }

        public Rectangle Bounds { get; set; }

        public string Image { get; set; }

        public RecognizedTextAnswer AsRecognizedTextAnswer
        {
            get => new RecognizedTextAnswer
            {
                value = Value,
                bounds = BoundsAnswer.FromForms(Bounds),
                image = Image
            };
        }

        public override string ToString()
        {
            // Doubled braces are literal, giving text such as "{ value : abc, bounds : ... }".
            return string.Format("{{ value : {0}, bounds : {1} }}", Value, Bounds.ToString());
        }

        /// <summary>
        /// Sums string lengths, counting null or empty entries as zero, so ["ab", null, "cde"]
        /// gives 5. An input with no items gives 0.
        /// </summary>
        public static int TotalTextValue(IEnumerable<string> texts)
        {
            int total = 0;
            if (texts.HasItems())
            {
                foreach (var text in texts)
                {
                    total += string.IsNullOrEmpty(text) ? 0 : text.Length;
                }
            }
            return total;
        }
    }
}
