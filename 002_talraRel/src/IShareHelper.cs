/*
 * Contract for sharing, printing and opening attachments, and for sharing HTML as PDF or PNG.
 * Defaults fill in the file name and subject, or leave the title empty, when callers omit them.
 */
using talraRel.Standard;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace talraRel
{
    public interface IShareHelper
    {
        void Share(AttachmentModel attachment);
        bool Print(AttachmentModel attachment);
        bool IsPrintable(AttachmentModel attachment);
        bool OpenFileIntent(string fileName);
        Task ShareHtmlPdf(string html, string fileName = "merch_summary", string subject = "Fieldwork Visit Summary");
        Task ShareHtmlPng(string html);
        void ShareText(string body, string title = "");
        string ShareEmail(AttachmentModel attachment, string subject = "", List<string> recipients = null);
    }
}
