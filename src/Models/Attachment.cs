/*
 * Holds one attachment's metadata, optional extracted text and optional stored file path, tied to
 * its owning email through EmailId and the Email reference.
 */
using System;

namespace MyMailFinder.Models
{
    public class Attachment
    {
        public long Id { get; set; }
        public long EmailId { get; set; }

        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public long Size { get; set; }
        public string? ExtractedText { get; set; }
        public string? FilePath { get; set; }
        /// <summary>
        /// Set to the UTC time at which the object is constructed.
        /// </summary>
        public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

        public Email? Email { get; set; }
    }
}
