/*
 * Runs the counter's inventory visit end to end, and checks the inventory models directly. UI
 * tests get a phone from Start, which signs in, moves to the store and starts the visit, or from
 * Inventory, which also opens the inventory step. Camera input comes from PNG files made by
 * Picture and handed over with a photo command, and a blank picture stands for a camera with no
 * code in view. InventoryRulesTests needs no backend: it builds surveys, sections and items in
 * memory and calls the response, filter, status and barcode methods the pages use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace talraRel.Tests
{
    /// <summary>
    /// The seed's Cereal Inventory Count visit at Capitol Grocer #31 (Madison, user
    /// counter@example.com): a barcode question, then the store's inventory with its filters,
    /// items added by barcode and the order sheet.
    /// </summary>
    [Collection("Backend")]
    public class InventoryTests
    {
        /// <summary>
        /// Latitude and longitude passed to the phone's location command, so the counter stands at
        /// the store whose assigned visit Start opens.
        /// </summary>
        const string CapitolGrocer = "43.0766 -89.3834";

        readonly BackendFixture backend;

        public InventoryTests(BackendFixture backend)
        {
            this.backend = backend;
        }

        /// <summary>A picture of a Code 128 barcode holding data, or of an empty shelf (data null).</summary>
        string Picture(string data)
        {
            // A fresh GUID in each file name keeps pictures of the same code, made by one test or
            // by several, from overwriting a file the app may still be reading.
            string path = Path.Combine(backend.Folder, "code-" + System.Guid.NewGuid().ToString("N") + ".png");
            SKBitmap bitmap;
            if (data == null)
            {
                // A plain grey image holds no barcode. The tests show it to the camera to stop
                // scanning before they leave a page.
                bitmap = new SKBitmap(64, 48);
                bitmap.Erase(SKColors.LightGray);
            }
            else
            {
                // ZXing draws the data as Code 128 at 400 by 160 pixels with a 20-pixel margin,
                // large enough for the app's scanner to read back from the picture.
                var writer = new ZXing.BarcodeWriterPixelData
                {
                    Format = ZXing.BarcodeFormat.CODE_128,
                    Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 160, Margin = 20 }
                };
                ZXing.Rendering.PixelData pixels = writer.Write(data);
                // ZXing's pixel data has four bytes per pixel, so a 32-bit bitmap of the same
                // width and height takes the whole array in one Marshal.Copy into its own buffer.
                bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            }
            // The bitmap and the encoded data are both disposed once the PNG bytes are on disk.
            // Only the path goes back to the caller.
            using (bitmap)
            using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(path, png.ToArray());
            return path;
        }

        /// <summary>A new phone: the counter signs in, goes to the store and starts the visit.</summary>
        static AppFixture Start(BackendFixture backend)
        {
            // The order is sign-in, location, then the assigned list, so the visit is looked for
            // only after the phone stands at the store.
            var app = AppFixture.Launch(backend);
            app.LogIn("counter@example.com");
            app.Do("location " + CapitolGrocer);
            app.OpenAssigned("row: Cereal Inventory Count");
            app.Do("tap Cereal Inventory Count");
            app.WaitFor("label Start");
            app.Do("tap Start");
            // The method returns only once the visit's steps are listed, so callers can tap a step
            // at once.
            app.WaitFor("row: CEREAL COUNT");
            return app;
        }

        static AppFixture Inventory(BackendFixture backend)
        {
            var app = Start(backend);
            // Waiting for a known product means the inventory list has loaded before the caller
            // acts on it.
            app.Do("tap CEREAL COUNT");
            app.WaitFor("row: Oat Crunch 12 oz");
            return app;
        }

        [Fact]
        public void ABarcodeQuestionKeepsTheScannedCode()
        {
            using var app = Start(backend);
            app.Do("tap SHELF TAG");
            // A count of 0 shows the question has no earlier answer before the first scan.
            app.WaitFor("label Unique barcodes captured: 0");
            // The picture is in place before Scan Barcodes is tapped, so the capture page finds
            // the code as soon as it opens.
            app.Do("photo " + Picture("TAG-31-CEREAL"));
            app.Do("tap Scan Barcodes");
            app.WaitFor(s => s.Contains("(BarcodeCapturePage)") && s.Contains("label Unique barcodes captured: 1"));
            // Turning the camera to a blank picture before DONE keeps it from reading the tag
            // again while the page closes.
            app.Do("photo " + Picture(null));
            app.Do("tap DONE");
            // The first DONE closes the capture page and the second closes the step, which leaves
            // the response page to come back to.
            app.WaitFor("(SectionPage)");
            app.Do("tap DONE");
            app.WaitFor("(ResponsePage)");

            // The step opened again shows the answer the response keeps.
            app.Do("tap SHELF TAG");
            app.WaitFor("label Unique barcodes captured: 1");
            // The reopened step lists the captured code itself, not only the count.
            app.Do("tap View Scanned Barcodes");
            app.WaitFor("label TAG-31-CEREAL");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void TheCapturePageCountsEachCodeOnceAndTheQuestionCanBeCleared()
        {
            using var app = Start(backend);
            app.Do("tap SHELF TAG");
            app.WaitFor("label Unique barcodes captured: 0");
            app.Do("photo " + Picture("TAG-A"));
            app.Do("tap Scan Barcodes");
            app.WaitFor("label Unique barcodes captured: 1");
            // A second, different code raises the count to 2.
            app.Do("photo " + Picture("TAG-B"));
            app.WaitFor("label Unique barcodes captured: 2");
            // Scanning TAG-A again shows the notice and leaves the count at 2, as the next line
            // checks.
            app.Do("photo " + Picture("TAG-A"));
            app.WaitFor("Item previously scanned.");
            Assert.Contains("label Unique barcodes captured: 2", app.Read());
            app.Do("photo " + Picture(null));
            app.Do("tap DONE");
            app.WaitFor("(SectionPage)");
            app.Do("tap Clear Barcodes");
            // The alert names the two unique codes, not the three scans.
            app.WaitFor("alert \"Clear 2 barcodes?\"");
            app.Do("choose Yes");
            app.WaitFor("label Unique barcodes captured: 0");
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void TheInventoryListsTheStoresTemplateAndFiltersByPresence()
        {
            using var app = Inventory(backend);
            string list = app.WaitFor("row: Honey Rings 14 oz");
            // The store's brand and number choose its template (the generic one is left out), and
            // the step's filter shows its cereal only.
            Assert.DoesNotContain("Berry Flakes", list);
            Assert.DoesNotContain("Paper Towels", list);
            app.Do("tap Oat Crunch 12 oz");
            app.WaitFor("(InventoryDetailPage)");
            // Marking Oat Crunch in stock with a count of 3 completes it and leaves Honey Rings
            // untouched, which is what the filters below tell apart.
            app.Do("tap In stock");
            app.Do("type Enter text here = 3");
            app.Do("tap DONE");
            app.WaitFor("(InventoryPage)");

            app.Do("tap filter.png");
            app.Do("tap In Stock");
            // In Stock keeps only the answered item.
            app.WaitFor(s => s.Contains("row: Oat Crunch 12 oz") && !s.Contains("row: Honey Rings"));
            app.Do("tap filter.png");
            app.Do("tap Not Completed");
            // Not Completed keeps only the item with no answers.
            app.WaitFor(s => s.Contains("row: Honey Rings 14 oz") && !s.Contains("row: Oat Crunch"));
            app.Do("tap filter.png");
            app.Do("tap Out of Stock");
            // No item was answered out of stock, so this filter shows the empty-list label.
            app.WaitFor("label No items.");
            app.Do("tap filter.png");
            // The filter is set back to All before searching, so the search alone decides what is
            // shown.
            app.Do("tap All");
            app.Do("tap Search");
            // The lower-case search finds the product, because search ignores case, as the rules
            // tests below check.
            app.Do("type Search (Magic Keyword: Needed) = honey");
            app.WaitFor(s => s.Contains("row: Honey Rings 14 oz") && !s.Contains("row: Oat Crunch"));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void TheInventoryStepAndItsAnswersComeBackAfterARestart()
        {
            string phone;
            using (var app = Inventory(backend))
            {
                app.Do("tap Oat Crunch 12 oz");
                app.WaitFor("(InventoryDetailPage)");
                app.Do("tap In stock");
                app.Do("type Enter text here = 17");
                app.Do("tap DONE");
                app.WaitFor("(InventoryPage)");
                // The app saves the visit as the item's page closes; it is on disk before the app is closed.
                string saved = Path.Combine(app.DataFolder, "files", "iSurvey.ResponseListModel");
                // This polls every 50 ms for up to 30 seconds until the saved file holds the typed
                // 17 as a JSON value. If the app were closed before that, the restart could find
                // no answer.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!(File.Exists(saved) && File.ReadAllText(saved).Contains("\"value\":\"17\"")))
                {
                    Assert.True(clock.Elapsed.TotalSeconds < 30, "the answer was not saved");
                    System.Threading.Thread.Sleep(50);
                }
                // The data folder is kept so the relaunched app starts from the same files.
                phone = app.DataFolder;
            }

            using var again = AppFixture.Launch(backend, phone);
            // On the same folder, the app opens straight on the visit's inventory page, with no
            // sign-in or store search.
            again.WaitFor("== Cereal Count == (InventoryPage)");
            again.Do("tap Oat Crunch 12 oz");
            // The item's entry shows the count saved before the restart.
            again.WaitFor("entry \"Enter text here\": 17");
            Assert.Empty(again.Crashes);
        }

        [Fact]
        public void ScanningAListedProductOpensIt()
        {
            using var app = Inventory(backend);
            // The scanned code need only hold the product's barcode (here with a leading digit).
            app.Do("photo " + Picture("0012345678905"));
            app.Do("tap Scan");
            app.WaitFor(s => s.Contains("(InventoryDetailPage)") && s.Contains("label Oat Crunch 12 oz"));
            // Items from the store's template show no Delete action. Only items added by barcode,
            // as in the next test, can be deleted.
            Assert.DoesNotContain("toolbar [Delete]", app.Read());
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void AnItemAddedByItsBarcodeCanBeDeleted()
        {
            using var app = Inventory(backend);
            app.Do("photo " + Picture("SKU-7731"));
            // The code matches no listed product, so ADD ITEMS creates a new item named by the
            // code.
            app.Do("tap ADD ITEMS");
            app.WaitFor(s => s.Contains("(InventoryDetailPage)") && s.Contains("label SKU-7731"));
            // The camera is turned away before the page is left, or the scan opens the item again.
            app.Do("photo " + Picture(null));
            app.Do("tap DONE");
            // Leaving with required questions unanswered raises this alert. Later keeps the item
            // and goes back to the list, where its row shows the code twice.
            app.WaitFor("alert \"Unanswered Questions\"");
            app.Do("choose Later");
            app.WaitFor("row: SKU-7731 | SKU-7731");
            // Holding the row offers Delete, which asks for confirmation before the item is
            // removed.
            app.Do("hold SKU-7731 = Delete");
            app.WaitFor("Are you sure you want to delete \"SKU-7731\"?");
            app.Do("choose Yes");
            app.WaitFor(s => s.Contains("row: Oat Crunch 12 oz") && !s.Contains("SKU-7731"));
            Assert.Empty(app.Crashes);
        }

        [Fact]
        public void TheOrderSheetIsSharedAsAPdf()
        {
            using var app = Inventory(backend);
            app.Do("tap VIEW ORDER SHEET");
            app.WaitFor("== Zendanor Suggested Order Sheet == (OrderSheetPage)");
            app.Do("tap SHARE ORDER SHEET");
            // Sharing hands the PDF to an external activity. The file is read from the app's files
            // folder once that activity is showing.
            app.WaitFor("== ExternalActivity ==");
            byte[] pdf = File.ReadAllBytes(Path.Combine(app.DataFolder, "files", "suggested_order_sheet.pdf"));
            // Every PDF file begins with these four bytes, so the check shows the shared file is a
            // PDF without parsing it.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            Assert.Empty(app.Crashes);
        }
    }

    /// <summary>The rules the inventory pages rest on, through the app's own models as the pages call them.</summary>
    public class InventoryRulesTests
    {
        /// <summary>
        /// Builds a question whose id and key are the same, with no choices. It is required unless
        /// told otherwise.
        /// </summary>
        static QuestionModel Q(string id, string type, bool required = true) => new QuestionModel { _id = id, key = id, response_type = type, is_required = required, choices = new ChoiceModel[0] };

        /// <summary>
        /// Builds an item shown in the count section. Its product defaults to its id.
        /// </summary>
        static InventoryItemModel I(string id, string brand, int store, string product = null, string category = null, string barcode = null) =>
            new InventoryItemModel { _id = id, brand = brand, store_number = store, product = product ?? id, category = category, barcode = barcode, shown_in_sections = new List<string> { "count" } };

        /// <summary>
        /// Puts items into the collection type that InventoryModel.items holds.
        /// </summary>
        static ObservableCollectionEx<InventoryItemModel> Items(params InventoryItemModel[] items)
        {
            var list = new ObservableCollectionEx<InventoryItemModel>();
            foreach (var item in items)
                list.Add(item);
            return list;
        }

        /// <summary>
        /// Builds a survey with one inventory section, count, that has a required integer q1 and an
        /// optional free-text q2. The dynamic flag allows items to be added during the visit.
        /// </summary>
        static SurveyModel Survey(bool dynamic, params InventoryItemModel[] items) => new SurveyModel
        {
            _id = "s",
            is_dynamic_inventory = dynamic,
            sections = new List<SectionModel> { new SectionModel { key = "count", type = "inventory", questions = new List<QuestionModel> { Q("q1", "integer"), Q("q2", "free_text", false) } } },
            inventory_template = new InventoryModel { items = Items(items) },
        };

        /// <summary>
        /// The place responses are made for. Template items are matched on its brand and store
        /// number.
        /// </summary>
        static readonly PlaceModel Capitol = new PlaceModel { _id = "p", brand = "Capitol Grocer", store_number = 31 };

        [Fact]
        public void A_response_keeps_the_places_template_and_gives_each_item_an_answer_per_question()
        {
            var mine = I("mine", "Capitol Grocer", 31);
            // needed and filled are set to 0 here, so the response can be seen to reset them to
            // null.
            mine.needed = 0;
            mine.filled = 0;
            // Only mine matches both brand and number. generic has no brand and store 0, and other
            // has the right number under another brand.
            var survey = Survey(false, mine, I("generic", null, 0), I("other", "Other", 31));

            var response = survey.CreateResponseSurvey(Capitol, new AssignmentModel { _id = "a" });

            var item = Assert.Single(response.inventory_template.items);
            Assert.Equal("mine", item._id);
            Assert.Null(item.needed);
            Assert.Null(item.filled);
            Assert.Equal(new[] { "q1", "q2" }, item.answers.Select(a => a.question_id));
            Assert.All(item.answers, a => Assert.Equal("mine", a.product_id));
            // The survey's own template still holds all three items, so building the response
            // leaves the source list as it was.
            Assert.Equal(3, survey.inventory_template.items.Count);
        }

        [Fact]
        public void A_template_with_nothing_for_the_place_is_dropped_unless_items_can_be_added()
        {
            // With no item for the place, a fixed template becomes null. A dynamic one is kept but
            // empty, so items can still be added to it.
            Assert.Null(Survey(false, I("other", "Other", 5)).CreateResponseSurvey(Capitol, new AssignmentModel()).inventory_template);
            var dynamic = Survey(true, I("other", "Other", 5)).CreateResponseSurvey(Capitol, new AssignmentModel()).inventory_template;
            Assert.NotNull(dynamic);
            Assert.Empty(dynamic.items);
        }

        [Fact]
        public void The_list_is_searched_by_product_barcode_or_category_and_grouped()
        {
            var oats = I("o", null, 0, "Oat Crunch", "Cereal", "0123");
            var honey = I("h", null, 0, "honey rings", "Cereal", "0456");
            var juice = I("j", null, 0, "Apple Juice", "Drinks", "0789");
            juice.needed = 2;
            var filledJuice = I("f", null, 0, "Grape Juice", "Drinks");
            filledJuice.needed = 2;
            filledJuice.filled = 1;
            var inventory = new InventoryModel { items = Items(oats, honey, juice, filledJuice) };
            var byName = new SectionModel { key = "count" };
            var byCategory = new SectionModel { key = "count", sort_by_category = true };

            // Shown flattens the groups to text, for example "A:j G:f": each key, a colon, and the
            // group's ids, with groups separated by spaces.
            static string Shown(IEnumerable<Model.Grouping<string, InventoryItemModel>> groups) => string.Join(" ", groups.Select(g => g.Key + ":" + string.Join(",", g.Select(i => i._id))));

            // By name, each item goes under the upper-cased first letter of its product, with
            // groups in key order. Apple, Grape, honey and Oat give A, G, H and O.
            Assert.Equal("A:j G:f H:h O:o", Shown(inventory.filtered_items(byName)));
            // With sort_by_category, the key is the upper-cased category instead.
            Assert.Equal("CEREAL:o,h DRINKS:j,f", Shown(inventory.filtered_items(byCategory)));
            // Search text is trimmed and matched without regard to case, so " HONEY " finds honey
            // rings.
            Assert.Equal("H:h", Shown(inventory.filtered_items(byName, " HONEY ")));
            // The search also matches a barcode: 0123 finds only Oat Crunch.
            Assert.Equal("O:o", Shown(inventory.filtered_items(byName, "0123")));
            // It also matches a category: drinks finds both juices.
            Assert.Equal("A:j G:f", Shown(inventory.filtered_items(byName, "drinks")));
            // The Needed keyword keeps items that have needed set and no filled value. f, which is
            // filled 1 of 2, is left out, as are o and h, which have no needed value.
            Assert.Equal("A:j", Shown(inventory.filtered_items(byName, "Needed")));
            // A non-empty list limits the result to its items. The empty list on the next line
            // limits nothing, and all four items come back.
            Assert.Equal("H:h", Shown(inventory.filtered_items(byName, "", new List<InventoryItemModel> { honey })));
            Assert.Equal(4, inventory.filtered_items(byName, "", new List<InventoryItemModel>()).Sum(g => g.Count));
        }

        [Fact]
        public void An_item_with_no_answer_remains_and_all_required_answers_complete_the_step()
        {
            var section = new SectionModel { key = "count", type = "inventory", questions = new List<QuestionModel> { Q("q1", "integer"), Q("q2", "free_text", false) } };
            var done = I("done", null, 0);
            done.answers = new[] { new AnswerModel { question_id = "q1", value = "3" } };
            var partly = I("partly", null, 0);
            partly.answers = new[] { new AnswerModel { question_id = "q2", value = "note" } };
            var none = I("none", null, 0);
            var inventory = new InventoryModel { items = Items(done, partly, none) };

            // done has the required q1, partly has only the optional q2, and none has no answers.
            // One item counts as remaining and the status reads STARTED.
            Assert.Equal(1, inventory.GetItemsRemaining(section, null));
            Assert.Equal("STATUS: STARTED", string.Concat(inventory.GetStatus(section, null).Spans.Select(x => x.Text)));
            // An answer with an empty value leaves the count unchanged.
            none.answers = new[] { new AnswerModel { question_id = "q1", value = "" } };
            Assert.Equal(1, inventory.GetItemsRemaining(section, null));
            inventory.items.RemoveAt(2);
            // With the third item gone, a value of "0" counts as an answer, so nothing remains and
            // the status reads COMPLETE.
            partly.answers = new[] { new AnswerModel { question_id = "q1", value = "0" } };
            Assert.Equal(0, inventory.GetItemsRemaining(section, null));
            Assert.Equal("STATUS: COMPLETE", string.Concat(inventory.GetStatus(section, null).Spans.Select(x => x.Text)));
            // A section whose key matches no item's sections gives null, not 0.
            Assert.Null(inventory.GetItemsRemaining(new SectionModel { key = "other" }, null));
        }

        [Fact]
        public void A_UPC_E_scan_is_expanded_to_the_UPC_A_it_stands_for()
        {
            // Each case pairs a scanned code with its expected expansion.
            Assert.Equal("1200000345", InventoryModel.UPCE2A("123450"));
            Assert.Equal("1230000045", InventoryModel.UPCE2A("1234530"));
            Assert.Equal("1234000005", InventoryModel.UPCE2A("01234548"));
            Assert.Equal("1234500007", InventoryModel.UPCE2A("123457"));
            // A five-digit input comes back unchanged.
            Assert.Equal("12345", InventoryModel.UPCE2A("12345"));
        }
    }
}
