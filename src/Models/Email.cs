/*
 * Models one stored mail message with its account link, threading headers, address lists, dates,
 * bodies, notes and attachments, plus read-only properties that turn these into display strings
 * and file names. Address and name fields hold semicolon-separated lists, and the private helpers
 * pick the first item for the list view and file names. DueDate feeds three derived properties for
 * colour, text and visibility. Both file name generators build the same date, direction, contact
 * and cleaned-subject parts; the ID variant also embeds Id, so an unsaved Id of 0 yields
 * ID-00000000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace MyMailFinder.Models
{
    public class Email
    {
        public long Id { get; set; }

        // Account ownership
        public long AccountId { get; set; }
        /// <summary>
        /// AccountColor reads through this reference and falls back to "#1565C0" while it is null.
        /// </summary>
        public Account? Account { get; set; }

        // IMAP origin
        public string MessageId { get; set; } = string.Empty;
        public string InReplyTo { get; set; } = string.Empty;       // Threading-Header
        public string References { get; set; } = string.Empty;       // Threading-Header
        public string Folder { get; set; } = string.Empty;           // INBOX / Sent / Drafts / ...

        // Display colour (denormalised from Account so that template binding works without cross-join)
        public string AccountColor => Account?.AccountColor ?? "#1565C0";

        public string SenderAddress { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string ToAddresses { get; set; } = string.Empty;
        public string ToNames { get; set; } = string.Empty;
        public string CcAddresses { get; set; } = string.Empty;
        public string CcNames { get; set; } = string.Empty;

        public DateTime? SentDate { get; set; }
        public DateTime? ReceivedDate { get; set; }

        // Auto-Erinnerung: Datum/Zeit wann diese Mail hervorgehoben werden soll
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Compares only the date parts against the local DateTime.Today, so a mail due yesterday
        /// at 23:59 is already red, one due today at any hour is amber, and no due date gives
        /// "Transparent".
        /// </summary>
        public string DueDateColor
        {
            get
            {
                if (!DueDate.HasValue) return "Transparent";
                var today = DateTime.Today;
                var dueDay = DueDate.Value.Date;
                if (dueDay < today) return "#D32F2F"; // überfällig — rot
                if (dueDay == today) return "#F57F17"; // heute — amber
                return "#2E7D32"; // in Zukunft — grün
            }
        }

        public string DueDateText
        {
            get
            {
                if (!DueDate.HasValue) return "";
                var due = DueDate.Value;
                // A midnight time is treated as date-only and shown without hours and minutes; any
                // other time adds HH:mm.
                if (due.TimeOfDay == TimeSpan.Zero)
                    return due.ToString("dd.MM.yyyy");
                return due.ToString("dd.MM.yyyy HH:mm");
            }
        }

        public Visibility DueDateVisibility =>
            DueDate.HasValue ? Visibility.Visible : Visibility.Collapsed;

        public string Subject { get; set; } = string.Empty;
        public string BodyText { get; set; } = string.Empty;
        public string BodyHtml { get; set; } = string.Empty;

        public bool HasAttachments { get; set; }
        public bool IsRead { get; set; }
        /// <summary>
        /// Any value other than Outgoing is handled as incoming by the display and file name code
        /// below.
        /// </summary>
        public EmailDirection Direction { get; set; }     // computed at sync/read time

        public long FileSize { get; set; }                // raw .eml size in bytes

        /// <summary>
        /// KB uses integer division, so 1536 bytes shows "1 KB", while MB keeps one decimal, so
        /// 1572864 bytes shows 1.5 MB with the current culture's separator; zero or negative sizes
        /// show nothing.
        /// </summary>
        public string FileSizeDisplay =>
            FileSize <= 0 ? "" :
            FileSize < 1024 ? $"{FileSize} B" :
            FileSize < 1024 * 1024 ? $"{FileSize / 1024} KB" :
            $"{FileSize / (1024.0 * 1024.0):F1} MB";

        public string EmlFileName { get; set; } = string.Empty;
        public DateTime ImportedAt { get; set; } = DateTime.UtcNow;

        // UI-Anzeige: Body-Vorschau (erste ~120 Zeichen, ohne Zeilenumbrüche)
        public string BodySnippet
        {
            get
            {
                if (string.IsNullOrWhiteSpace(BodyText)) return "";
                // CR is dropped before LF becomes a space, so each CRLF turns into a single space
                // rather than two.
                var flat = BodyText.Replace("\r", "").Replace("\n", " ").Trim();
                // The cut keeps 120 characters and appends an ellipsis, giving 121 characters at
                // most.
                return flat.Length <= 120 ? flat : flat.Substring(0, 120) + "…";
            }
        }

        // UI-Anzeige: Datum formatiert DD.MM.YYYY HH:mm
        public string SentDateDisplay
        {
            get
            {
                // Falls back to ReceivedDate and shows "?" only when both dates are missing.
                var d = SentDate ?? ReceivedDate;
                return d.HasValue ? d.Value.ToString("dd.MM.yyyy HH:mm") : "?";
            }
        }

        // UI-Anzeige: was wird in der Liste angezeigt (Anzeigename ODER Email-Adresse)
        public string DisplayContact
        {
            get
            {
                if (Direction == EmailDirection.Outgoing)
                {
                    // Out: empfänger — zeige Name wenn vorhanden, sonst Email
                    var firstName     = GetFirstEntry(ToNames);
                    var firstAddress  = GetFirstAddress(ToAddresses);
                    // The name is used only when it differs from the address, so a recipient whose
                    // name field just repeats the address is shown once; with no recipients the
                    // address helper yields "→ unknown".
                    if (!string.IsNullOrEmpty(firstName) && firstName != firstAddress)
                        return $"→ {firstName}";
                    return $"→ {firstAddress}";
                }
                else
                {
                    // In: absender — zeige Name wenn vorhanden, sonst Email
                    if (!string.IsNullOrEmpty(SenderName))
                        return SenderName;
                    // May be empty when the sender has neither name nor address.
                    return SenderAddress;
                }
            }
        }

        // UI-Anzeige: vollständige Email-Adresse für Hover-Tooltip
        public string DisplayContactFull
        {
            get
            {
                if (Direction == EmailDirection.Outgoing)
                {
                    return $"An: {ToAddresses}";
                }
                // With an empty SenderName this still prints the angle-bracketed address after
                // "Von:".
                return $"Von: {SenderName} <{SenderAddress}>";
            }
        }

        // Erster Eintrag in einer Semikolon-getrennten Liste "Name1;Name2" oder "Addr1;Addr2"
        private static string GetFirstEntry(string entries)
        {
            if (string.IsNullOrWhiteSpace(entries)) return string.Empty;
            int idx = entries.IndexOf(';');
            // Without a semicolon the whole list is one entry and is returned trimmed.
            return idx > 0 ? entries.Substring(0, idx).Trim() : entries.Trim();
        }

        public string GenerateFileName()
        {
            // When both dates are missing the current local time is used, so the name then depends
            // on when it is generated.
            var date = (SentDate ?? ReceivedDate ?? DateTime.Now);
            var dateStr = date.ToString("yyyy-MM-dd-HHmmss");

            var direction = (Direction == EmailDirection.Outgoing) ? "an" : "von";
            var contact = (Direction == EmailDirection.Outgoing) ? GetFirstAddress(ToAddresses) : SenderAddress;

            var subject = CleanForFileName(Subject);
            // The subject is shortened only after cleaning, so the 80-character limit applies to
            // the characters that remain.
            if (subject.Length > 80) subject = subject.Substring(0, 80);

            return $"{dateStr} - {direction} {contact} - {subject}.eml";
        }

        /// <summary>
        /// Wie GenerateFileName, aber mit zusätzlichem "ID-NNNNNNNN" zwischen Zeitstempel
        /// und Richtung. Macht den Dateinamen garantiert eindeutig — auch wenn mehrere Mails
        /// innerhalb derselben Sekunde mit demselben Subject/Sender ankommen.
        /// IDs sind mindestens 8-stellig zero-padded.
        /// </summary>
        public string GenerateFileNameWithId()
        {
            var date = (SentDate ?? ReceivedDate ?? DateTime.Now);
            var dateStr = date.ToString("yyyy-MM-dd-HHmmss");
            // Id 42 becomes ID-00000042; ids longer than eight digits are written in full, not
            // cut.
            var idTag = $"ID-{Id:D8}"; // D8 = 8 Ziffern, zero-padded

            var direction = (Direction == EmailDirection.Outgoing) ? "an" : "von";
            var contact = (Direction == EmailDirection.Outgoing) ? GetFirstAddress(ToAddresses) : SenderAddress;

            var subject = CleanForFileName(Subject);
            if (subject.Length > 80) subject = subject.Substring(0, 80);

            // The underscore joins timestamp and ID tag, unlike GenerateFileName, which goes
            // straight to " - ".
            return $"{dateStr}_{idTag} - {direction} {contact} - {subject}.eml";
        }

        private static string GetFirstAddress(string addresses)
        {
            // A blank list yields the placeholder "unknown" so file names and list text never have
            // an empty contact.
            if (string.IsNullOrWhiteSpace(addresses)) return "unknown";
            var semi = addresses.IndexOf(';');
            var first = semi > 0 ? addresses.Substring(0, semi) : addresses;
            return first.Trim();
        }

        private static string CleanForFileName(string input)
        {
            // Blank subjects become "No Subject" so the file name always has a subject part.
            if (string.IsNullOrWhiteSpace(input)) return "No Subject";
            var invalid = Path.GetInvalidFileNameChars();
            // Drops every character that the platform's Path.GetInvalidFileNameChars reports as
            // invalid in a file name.
            var cleaned = new string(input.Where(c => !invalid.Contains(c)).ToArray());
            // Collapse repeated reply/forward prefixes for cleaner names
            cleaned = Regex.Replace(cleaned, @"^(Re|AW|Fwd|WG)\s*:\s*((Re|AW|Fwd|WG)\s*:\s*)+", m =>
                m.Value.Contains("Fwd") || m.Value.Contains("WG") ? "Fwd " : "Re ",
                RegexOptions.IgnoreCase);
            return cleaned.Trim();
        }

        public string Notes { get; set; } = string.Empty;  // notizen zu dieser email (im split-tab editierbar)

        /// <summary>
        /// Starts as an empty list, so callers can add without a null check.
        /// </summary>
        public List<Attachment> Attachments { get; set; } = new();
    }
}
