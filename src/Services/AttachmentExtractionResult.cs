using MimeKit;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;

namespace MyMailFinder.Services
{
    public class AttachmentExtractionResult
    {
        public string? Text { get; set; }
        public bool IsLocal { get; set; }   // true = is done; false = should go to Azure
        public int PageCount { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Success depends only on Error being null; Text may still be null or blank when Success
        /// is true.
        /// </summary>
        public bool Success => Error == null;
    }
}
