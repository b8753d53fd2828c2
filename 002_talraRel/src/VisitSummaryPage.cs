/*
 * Shows a visit summary whose HTML is produced by running JavaScript. The constructor puts a
 * placeholder page in an ExtendedWebView and starts GenerateSummaryHtml. That method serializes
 * the survey response and the current user to JSON, prepends them as script variables to the
 * summary's logic, and evaluates the script through the IWwwHelper service. The returned string is
 * stored in summaryHtml and shown by SetSummaryHtml. The share toolbar item, added only for
 * shareable summaries, acts only once that string is non-empty.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using PCLStorage;
using NControl.Abstractions;

namespace talraRel
{
    public class VisitSummaryPage : CustomPage
    {
        VisitSummary visitSummary;
        SurveyModel surveyResponse;
        ExtendedWebView webView;

        string summaryHtml;
        /// <summary>
        /// True only after a non-empty result has arrived from the script; a null or empty result
        /// leaves it false, so the share command does nothing.
        /// </summary>
        bool isSummaryCreated { get { return !string.IsNullOrEmpty(summaryHtml); } }

        IShareHelper shareHelper = DependencyService.Get<IShareHelper>();
        /// <summary>
        /// DependencyService may return null here, which GenerateSummaryHtml checks before
        /// evaluating anything.
        /// </summary>
        IWwwHelper wwwHelper = DependencyService.Get<IWwwHelper>();

        public VisitSummaryPage(VisitSummary visitSummary, SurveyModel surveyResponse)
        {
            Title = "Visit Summary";
            this.visitSummary = visitSummary;
            this.surveyResponse = surveyResponse;

            if (this.visitSummary != null && this.visitSummary.shareable)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Icon = "share.png",
                    Command = new Command(async () =>
                    {
                        // The command can fire before generation finishes and then does nothing.
                        // Android shares from the web view itself, while other platforms hand
                        // summaryHtml to shareHelper as a PDF.
                        if (isSummaryCreated && webView != null)
                        {
                            if (App.IsAndroid)
                            {
                                await webView.Share("visit_summary", "Example Visit Summary");
                            }
                            else
                            {
                                await shareHelper.ShareHtmlPdf(summaryHtml, "merch_summary", "Example Visit Summary");
                            }
                        }
                    })
                });
            }

            // The placeholder notice stays visible if generation stops early, because
            // SetSummaryHtml is then never called.
            webView = new ExtendedWebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = new HtmlWebViewSource
                {
                    Html = GeneratingNoticeHtml()
                }
            };

            Content = webView;

            // Start evaluating the html
            GenerateSummaryHtml();
        }

        string GeneratingNoticeHtml()
        {
            return "<html><body>Generating summary...</body></html>";
        }

        void GenerateSummaryHtml()
        {
            // Any missing input leaves the placeholder page in place and only logs.
            if (visitSummary == null || string.IsNullOrEmpty(visitSummary.logic) || surveyResponse == null)
            {
                Log.DebugWrite("VisitSummaryPage.GenerateSummaryHtml()-> Couldn't generate summary, null or empty summary/response/logic.");
                return;
            }

            if (wwwHelper == null)
            {
                Log.DebugWrite("VisitSummaryPage.GenerateSummaryHtml()-> Couldn't resolve www helper");
                return;
            }

            string responseString = Newtonsoft.Json.JsonConvert.SerializeObject(surveyResponse);

            // With no user signed in, the script still gets a defined variable holding the literal
            // null, so logic must cope with user being null.
            string userString = "null";
            if (App.User != null)
            {
                userString = Newtonsoft.Json.JsonConvert.SerializeObject(App.User);
            }

            // The script assigns response and user as JSON literals and then runs logic, for
            // example response={...}; user=null; followed by the logic text, so logic can read
            // both as globals.
            StringBuilder combinedResponse = new StringBuilder();
            combinedResponse.Append("response=");
            combinedResponse.Append(responseString);
            combinedResponse.Append(";\n\n");
            combinedResponse.Append("user=");
            combinedResponse.Append(userString);
            combinedResponse.Append(";\n\n");
            combinedResponse.Append(visitSummary.logic);

            wwwHelper.EvalJs(combinedResponse.ToString(), result =>
            {
                if (string.IsNullOrEmpty(result)) { Log.DebugWrite("VisitSummaryPage.GenerateSummaryHtml()-> Evaluated js returned empty, summary id {0}", visitSummary._id); }
                // An empty result is still applied, replacing the notice with blank HTML.
                SetSummaryHtml(result);
            });
        }

        void SetSummaryHtml(string html)
        {
            // Store locally
            summaryHtml = html;

            // Set in webview
            webView.Source = new HtmlWebViewSource { Html = html };
        }

        string TestHtml()
        {
            return string.Format("<html><body><h1>Huge text that runs a little longer than even Sam thought that worked</h1><h3>medium text</h3><h6>tiny text</h6>img:<br><img src=\"{0}\"/></body></html>",
                PCLStorage.FileSystem.Current.LocalStorage.Path.ToString() + "/556777f8fdb75987b0e611a1.jpg");
        }

        /// <summary>
        /// Sample logic: an immediately invoked function that returns user.email, relying on the
        /// user variable defined by the prefix built in GenerateSummaryHtml.
        /// </summary>
        public static string TestLogic()
        {
            StringBuilder logic = new StringBuilder();

            logic.Append("(function() {");

            logic.Append("return user.email;");
            logic.Append("}).call(this);");

            return logic.ToString();
        }
    }
}
