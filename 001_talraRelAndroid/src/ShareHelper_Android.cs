/*
 * Turns app attachments and HTML into Android share, email, open and print requests.
 * ShareAttachment builds the Intent: a local file goes over as a content Uri with read permission,
 * otherwise the attachment URL is sent as text, and callers wrap the intent in a "Share via"
 * chooser. Printing picks one of three routes by attachment kind and location: a local PDF is
 * copied through CustomPrintAdapter, a local image goes through PrintHelper, and a remote image is
 * loaded into a WebView whose PrintWebViewClient prints it once the page finishes. ShareHtmlPdf
 * renders HTML onto one PDF page, saves it, starts an email intent and completes the static
 * pdfTask with the file path.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Pdf;
using Android.Net;
using Android.OS;
using Android.Print;
using Android.Print.Pdf;
using Android.Support.V4.Print;
using Android.Webkit;
using Android.Widget;
using Java.IO;
using Java.Net;
using Java.Lang;
using Survey.Helper;
using Survey.TransitionLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using File = Java.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.ShareHelper_Android))]
namespace talraRel.Android
{
    public class ShareHelper_Android : IShareHelper
    {
        /// <summary>
        /// The print WebView, its client and the PDF adapter live in instance fields, so they
        /// remain referenced after Print returns while printing goes on asynchronously. Each Print
        /// call replaces them.
        /// </summary>
        private WebView printWebView;
        private PrintWebViewClient printWebViewClient;
        private CustomPrintAdapter printAdapter;
        /// <summary>
        /// Static, so it is shared by every instance, and ShareHtmlPdf replaces it on each call.
        /// </summary>
        private static TaskCompletionSource<string> pdfTask;

        public void Share(AttachmentModel attachment)
        {
            Intent sendFileIntent = Intent.CreateChooser(ShareAttachment(attachment, Intent.ActionSend), "Share via");
            // With no MainActivity.CONTEXT the chooser is built, but nothing is started and no
            // error is raised.
            MainActivity.CONTEXT?.StartActivity(sendFileIntent);
        }

        /// <summary>
        /// Returns an empty string when the chooser was launched, and otherwise a user-facing
        /// message. Only attachments saved locally with a valid local_url get that far.
        /// </summary>
        public string ShareEmail(AttachmentModel attachment, string subject = "", List<string> recipients = null)
        {
            if (attachment == null || !attachment.is_saved_locally || !attachment.local_url.IsValid())
            {
                return "Please refresh your project list and try again";
            }

            Intent emailIntent = ShareAttachment(attachment, Intent.ActionSend);

            // Overrides the MIME type that ShareAttachment guessed from the file name, while the
            // file stays attached as the stream extra.
            emailIntent.SetType("text/plain");
            emailIntent.PutExtra(Intent.ExtraEmail, recipients.AsNotNull().ToArray());
            emailIntent.PutExtra(Intent.ExtraSubject, subject);

            Intent sendFileIntent = Intent.CreateChooser(emailIntent, "Share via");
            MainActivity.CONTEXT?.StartActivity(sendFileIntent);
            return "";
        }

        public Intent ShareAttachment(AttachmentModel attachment, string action)
        {
            Intent sendFileIntent = new Intent(action);

            if (attachment.is_saved_locally && attachment.local_url != null)
            {
                string filePath = Regex.Replace(attachment.local_url, @"^file:\/\/", "");
                string type = URLConnection.GuessContentTypeFromName(filePath);
                sendFileIntent.SetType(type);

                using (File file = new File(filePath))
                {
                    sendFileIntent.PutExtra(Intent.ExtraStream, ImageHelper_Android.GetUri(MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context, file));
                }

                sendFileIntent.SetFlags(ActivityFlags.GrantReadUriPermission);
            }
            else
            {
                sendFileIntent.SetType("text/plain");
                sendFileIntent.PutExtra(Intent.ExtraText, attachment.url);
            }

            return sendFileIntent;
        }

        /// <summary>
        /// Returns true when a print job or a page load for printing was started, not when printing
        /// finished. API level 19 is required because the Android print framework starts there. The
        /// branches are tried in order: local PDF, local image, remote image. Anything else returns
        /// false.
        /// </summary>
        public bool Print(AttachmentModel attachment)
        {
            Context context = MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context;
            if (context == null || (int)Build.VERSION.SdkInt < 19 || attachment == null)
            {
                return false;
            }

            try
            {
                // Check if attachment is available locally
                bool attachmentAvailBoolean = false;
                if (attachment.local_url.IsValid())
                {
                    using (File attachmentFile = new File(Regex.Replace(attachment.local_url, @"^file:\/\/", "")))
                    {
                        attachmentAvailBoolean = attachmentFile.Exists();
                    }
                }

                if (attachmentAvailBoolean && attachment.is_pdf)
                {
                    // Print locally downloaded PDF files
                    string jobName = attachment.document_name;
                    PrintManager printManager = (PrintManager)context.GetSystemService(Context.PrintService);


                    printAdapter = new CustomPrintAdapter()
                    {
                        targetAttachment = attachment,
                        context = context
                    };
                    printManager.Print(jobName, printAdapter, new PrintAttributes.Builder().Build());
                }
                else if (attachmentAvailBoolean && attachment.is_image)
                {
                    PrintHelper photoPrinter = new PrintHelper(context);
                    photoPrinter.ScaleMode = PrintHelper.ScaleModeFit;
                    Bitmap bitmap = BitmapFactory.DecodeFile(Regex.Replace(attachment.local_url, @"^file:\/\/", ""));
                    photoPrinter.PrintBitmap(attachment.document_name, bitmap);
                }
                else if (attachment.url.IsValid() && attachment.is_image)
                {
                    // Printing continues asynchronously. PrintWebViewClient.OnPageFinished starts
                    // the job once this HTML, which embeds the image url, has loaded.
                    printWebView = new WebView(context);
                    printWebViewClient = new PrintWebViewClient();
                    printWebViewClient.targetAttachment = attachment;
                    string bodyString = string.Format("<html><body><img src=\"{0}\" /></video></body></html>", attachment.url);
                    printWebView.SetWebViewClient(printWebViewClient);
                    printWebView.LoadDataWithBaseURL(null, bodyString, "text/HTML", "UTF-8", null);
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception t)
            {
                // Setup failures are tracked with the attachment url and reported as false.
                var ioE = new InvalidOperationException("Error setting up print webview", t);
                TrackingHelper.TrackHandledException(ioE, new Dictionary<string, string>() { { "attachment", attachment?.url } });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same Context, API and attachment checks as Print, and the condition below
        /// mirrors Print's three branches, so the two must change together. Because &amp;&amp;
        /// binds tighter than ||, it reads as (local file and PDF or image) or (valid url and
        /// image).
        /// </summary>
        public bool IsPrintable(AttachmentModel attachment)
        {
            Context context = MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context;
            if (context == null || (int)Build.VERSION.SdkInt < 19 || attachment == null)
            {
                return false;
            }

            try
            {
                // Check if attachment is available locally
                bool attachmentAvailBoolean = false;
                if (attachment.local_url.IsValid())
                {
                    using (File attachmentFile = new File(Regex.Replace(attachment.local_url, @"^file:\/\/", "")))
                    {
                        attachmentAvailBoolean = attachmentFile.Exists();
                    }
                }

                if (attachmentAvailBoolean && (attachment.is_pdf || attachment.is_image) || (attachment.url.IsValid() && attachment.is_image))
                {
                    return true;
                }

                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The title becomes the subject only when it is non-empty. A failure to start the chooser
        /// is tracked with the body and title instead of being thrown.
        /// </summary>
        public void ShareText(string body, string title = "")
        {
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");


            intent.PutExtra(Intent.ExtraText, body);
            if (!string.IsNullOrEmpty(title))
            {
                intent.PutExtra(Intent.ExtraSubject, title);
            }

            var shareIntent = Intent.CreateChooser(intent, "Share via");
            try
            {
                (MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context).StartActivity(shareIntent);
            }
            catch (System.Exception e)
            {
                var shareException = new ShareException("Couldn't share text", e);
                TrackingHelper.TrackHandledException(shareException, new Dictionary<string, string>()
                {
                    { "body", body },
                    { "title", title },
                }, TrackingHelper.ExceptionSeverity.Error);
            }
        }

        /// <summary>
        /// fileName is a full local path. Its MIME type is guessed from the extension, and the file
        /// is passed as a content Uri. NewTask lets the intent start from a non-activity Context.
        /// Only ActivityNotFoundException is caught, meaning no installed app handles that type,
        /// and then the user gets a toast and false.
        /// </summary>
        public bool OpenFileIntent(string fileName)
        {
            Intent intent = new Intent(Intent.ActionView);
            string type = URLConnection.GuessContentTypeFromName(fileName);
            using (File file = new File(fileName))
            {
                intent.SetDataAndType(ImageHelper_Android.GetUri(MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context, file), type);
            }

            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            try
            {
                global::Xamarin.Forms.Forms.Context.StartActivity(intent);
                return true;
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(global::Xamarin.Forms.Forms.Context, $@"Internet connection is currently unavailable and there is no app that can open this type of file ({type}) on your phone.", ToastLength.Long).Show();
                return false;
            }
        }

        /// <summary>
        /// Returns a task that completes with the saved PDF path once the page is drawn and the
        /// email intent started. When html is empty, the API level is below 19 or
        /// MainActivity.CONTEXT is null, it returns an already completed task instead. The same
        /// 2102 by 2973 size serves for the PDF page, its content rect and the WebView's size and
        /// layout.
        /// </summary>
        public Task ShareHtmlPdf(string html, string fileName = "merch_summary", string subject = "Northwind Visit Summary")
        {
            var context = MainActivity.CONTEXT;
            if (string.IsNullOrEmpty(html) || (int)Build.VERSION.SdkInt < 19 || context == null)
            {
                return Task.FromResult(string.Empty);
            }

            var doc = new PdfDocument();
            //https://developer.xamarin.com/api/type/Android.Print.PaperKind/
            var pageinfo = new PdfDocument.PageInfo.Builder(2102, 2973, 0).SetContentRect(new global::Android.Graphics.Rect(0, 0, 2102, 2973)).Create();
            var page = doc.StartPage(pageinfo);
            pdfTask = new TaskCompletionSource<string>();

            WebView view = new WebView(context);
            view.SetMinimumHeight(2973);
            view.SetMinimumWidth(2102);
            view.Settings.JavaScriptEnabled = true;
            view.LoadDataWithBaseURL(null, html, "text/html; charset=utf-8", "UTF-8", null);
            view.Download += (sender, e) => { };

            var write = false;
            // Picture may fire more than once as the WebView redraws. The write flag lets only the
            // first call draw the page, write the file and start the intent.
            view.Picture += async (sender, e) =>
            {
                if (write)
                {
                    return;
                }

                write = true;
                view.Draw(page.Canvas);
                doc.FinishPage(page);

                // The PDF is written under fileName, so the path attached below is the written file.
                var outputStream = await GetOutputStream(context, $"{fileName}.pdf");
                var path = global::PCLStorage.FileSystem.Current.LocalStorage.Path + $"/{fileName}.pdf";
                doc.WriteTo(outputStream);
                outputStream.Close();
                doc.Close();

                var emailIntent = new Intent();
                emailIntent.SetType("application/pdf");
                // The subject gets the current date appended as a full month name, a two-digit day
                // and a four-digit year.
                emailIntent.PutExtra(Intent.ExtraSubject, $"{subject} {DateTime.Now.ToString("MMMM dd, yyyy")}");
                var file = new File(path);
                emailIntent.PutExtra(Intent.ExtraStream, ImageHelper_Android.GetUri(context, file));
                emailIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                emailIntent.PutExtra(Intent.ExtraText, "");
                // No action or recipient is set. The intent carries the PDF as a stream extra with
                // read permission, the dated subject and mailto: data.
                emailIntent.SetData(global::Android.Net.Uri.Parse("mailto:"));
                emailIntent.AddFlags(ActivityFlags.NewTask);
                MainActivity.CONTEXT.StartActivity(emailIntent);

                pdfTask?.TrySetResult(global::PCLStorage.FileSystem.Current.LocalStorage.Path + $"/{fileName}.pdf");
            };

            view.Measure(2102, 2973);
            view.Layout(0, 0, 2102, 2973);
            var webViewClient = new CustomWebViewClient();
            webViewClient.Finished += () =>
            {
                var client = webViewClient;
            };
            view.SetWebViewClient(webViewClient);
            return pdfTask.Task;
        }

        public Task ShareHtmlPng(string html)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Opens local fileName, creating it if missing. The file is truncated after opening, so
        /// no trailing bytes of an older file remain.
        /// </summary>
        private async Task<System.IO.Stream> GetOutputStream(Context context, string fileName)
        {
            var directory = global::PCLStorage.FileSystem.Current.LocalStorage;

            if (await directory.CheckExistsAsync(fileName) != global::PCLStorage.ExistenceCheckResult.FileExists)
            {
                await directory.CreateFileAsync(fileName, global::PCLStorage.CreationCollisionOption.FailIfExists);
            }
            var file = await directory.GetFileAsync(fileName);
            var stream = await file.OpenAsync(global::PCLStorage.FileAccess.ReadAndWrite);
            stream.SetLength(0);
            return stream;
        }

        public class CustomWebViewClient : WebViewClient
        {
            public event EmptyDelegate Finished;

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                Finished?.Invoke();
            }

            public delegate void EmptyDelegate();
        }

        private class PrintWebViewClient : WebViewClient
        {
            public AttachmentModel targetAttachment { get; set; }

            /// <summary>
            /// Returning false lets the WebView itself load every URL.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                return false;
            }

            /// <summary>
            /// Starts the print job once the image page has loaded. It returns silently when no
            /// Context is available, the view's native handle is gone or there is no PrintManager.
            /// </summary>
            public override void OnPageFinished(WebView view, string url)
            {
                Context context = MainActivity.CONTEXT ?? global::Xamarin.Forms.Forms.Context;
                if (context == null || view == null || view.Handle == System.IntPtr.Zero)
                {
                    return;
                }

                PrintManager printManager = (PrintManager)context.GetSystemService(Context.PrintService);
                if (printManager == null)
                {
                    return;
                }

                try
                {
                    PrintDocumentAdapter printAdapter = null;
                    string documentName = "Merchandiser Document";
                    // The CreatePrintDocumentAdapter overload that takes a document name exists
                    // from API 21. Older devices, and calls without an attachment, use the unnamed
                    // one with the default document name.
                    if (targetAttachment == null || (int)Build.VERSION.SdkInt < 21)
                    {
                        printAdapter = view.CreatePrintDocumentAdapter();
                    }
                    else
                    {
                        documentName = targetAttachment.document_name;
                        printAdapter = view.CreatePrintDocumentAdapter(targetAttachment.document_name);
                    }

                    printManager.Print(documentName, printAdapter, new PrintAttributes.Builder().Build());
                    view.Dispose();
                }
                catch (System.Exception t)
                {
                    var ioE = new InvalidOperationException("Error printing document", t);
                    TrackingHelper.TrackHandledException(ioE, new Dictionary<string, string>() { { "attachment", targetAttachment?.url } });
                }
            }
        }

        /// <summary>
        /// Print adapter for a local PDF attachment. OnLayout reports one document with an unknown
        /// page count, and OnWrite copies the attachment's file into the destination the print
        /// framework supplies. targetAttachment and context must be set before PrintManager calls
        /// it.
        /// </summary>
        private class CustomPrintAdapter : PrintDocumentAdapter
        {
            private PrintedPdfDocument pdfDocument;
            public AttachmentModel targetAttachment { get; set; }
            public Context context { get; set; }

            public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
            {
                // A fresh PrintedPdfDocument is created on every layout pass, and it is closed
                // only in OnWrite's finally block.
                pdfDocument = new PrintedPdfDocument(context, newAttributes);
                if (cancellationSignal.IsCanceled)
                {
                    if (callback != null)
                    {
                        callback.OnLayoutCancelled();
                    }
                    return;
                }

                // The document is named after the attachment with ".pdf" added, and -1 is
                // PrintDocumentInfo's unknown page count.
                PrintDocumentInfo pdi = new PrintDocumentInfo.Builder($"{targetAttachment.document_name}.pdf")
                .SetContentType(PrintContentType.Document)
                .SetPageCount(-1)
                .Build();


                // true tells the framework the layout changed, so it requests a write.
                callback.OnLayoutFinished(pdi, true);
            }

            public override void OnWrite(global::Android.Print.PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
            {
                try
                {
                    // Copy local file document to destination -- for some reason just copying file 
                    // descriptors yields a blank PDF file -- ugh!
                    using (FileInputStream copyFromFileStream = new FileInputStream(Regex.Replace(targetAttachment.local_url, @"^file:\/\/", "")))
                    {
                        using (FileOutputStream outputFileStream = new FileOutputStream(destination.FileDescriptor))
                        {
                            byte[] fileBuffer = new byte[1024];
                            int fileLen;

                            // Copies in 1024-byte chunks and stops at -1 (end of stream) or on a
                            // zero-byte read. For example, a 3000-byte PDF goes across as 1024,
                            // 1024 and 952 bytes.
                            while ((fileLen = copyFromFileStream.Read(fileBuffer)) > 0)
                            {
                                outputFileStream.Write(fileBuffer, 0, fileLen);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    var ioE = new InvalidOperationException("Error printing pdf", e);
                    TrackingHelper.TrackHandledException(ioE, new Dictionary<string, string>() { { "attachment", targetAttachment?.url }, { "attachment_local", targetAttachment?.local_url } });
                    // On failure the error is tracked with both urls, the framework is told the
                    // write failed, and the success report below is skipped.
                    callback?.OnWriteFailed(e.Message);
                    return;
                }
                finally
                {
                    // Closes the OnLayout document on both success and failure. The Handle check
                    // skips an object whose native peer is already gone.
                    if (pdfDocument != null && pdfDocument.Handle != System.IntPtr.Zero)
                    {
                        pdfDocument.Close();
                        pdfDocument = null;
                    }
                }


                if (callback != null && callback.Handle != System.IntPtr.Zero)
                {
                    // The requested page ranges are reported back as written. A null or empty
                    // request is reported as a failure.
                    if (pages != null && pages.Length > 0)
                    {
                        callback.OnWriteFinished(pages);
                    }
                    else
                    {
                        callback.OnWriteFailed("Unable to find pages to print");
                    }
                }
            }
        }
    }
}
