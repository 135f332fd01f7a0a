/*
 * Collects optional search criteria, where null or blank means a criterion is not used;
 * HasAnyFilter tells whether anything besides SearchText is set.
 */
using System;

namespace MyMailFinder.Models
{
    public class SearchFilter
    {
        /// <summary>
        /// Defaults to an empty string and is not checked by HasAnyFilter.
        /// </summary>
        public string? SearchText { get; set; } = string.Empty;
        public string? SenderContains { get; set; }
        public string? RecipientContains { get; set; }
        public string? SubjectContains { get; set; }
        public string? BodyContains { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public EmailDirection? Direction { get; set; }
        public long? AccountId { get; set; }    // nach Account filter
        public string? Folder { get; set; }     // filter nach IMAP folder
        public bool? HasAttachments { get; set; }
        public string? NotesContains { get; set; }
        public bool? SortByDueDateAscending { get; set; }  // sortier-support

        /// <summary>
        /// Whitespace-only text counts as unset, but Folder uses IsNullOrEmpty, so a folder of
        /// spaces counts as set; SortByDueDateAscending counts even when false, since only HasValue
        /// is checked.
        /// </summary>
        public bool HasAnyFilter =>
            !string.IsNullOrWhiteSpace(SenderContains) ||
            !string.IsNullOrWhiteSpace(RecipientContains) ||
            !string.IsNullOrWhiteSpace(SubjectContains) ||
            !string.IsNullOrWhiteSpace(BodyContains) ||
            DateFrom.HasValue ||
            DateTo.HasValue ||
            Direction.HasValue ||
            AccountId.HasValue ||
            !string.IsNullOrEmpty(Folder) ||
            HasAttachments.HasValue ||
            SortByDueDateAscending.HasValue ||
            !string.IsNullOrWhiteSpace(NotesContains);
    }
}
