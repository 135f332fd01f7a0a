using System;
using System.Collections.Generic;
using System.Linq;

namespace MyMailFinder.Models
{
    public partial class Account
    {
        public long Id { get; set; }
        public string EmailAddress { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string ImapUsername { get; set; } = string.Empty;
        public string ImapServer { get; set; } = string.Empty;
        /// <summary>
        /// Defaults match the IMAPS preset used by every known provider: port 993 with SSL.
        /// </summary>
        public int ImapPort { get; set; } = 993;
        public bool UseSsl { get; set; } = true;

        // Username für IMAP-Login. Wenn ImapUsername leer ist,
        // wird EmailAddress verwendet (typisch bei GMX, Web.de, etc.)
        public string EffectiveUsername =>
            string.IsNullOrWhiteSpace(ImapUsername) ? EmailAddress : ImapUsername;

        public string EncryptedCredential { get; set; } = string.Empty;

        // ----------------------------------------------------------------
        // Authentifizierung — entweder Passwort oder OAuth
        // ----------------------------------------------------------------
        public AuthType AuthType { get; set; }

        // OAuth ClientId wird pro Account gespeichert.
        public string? OAuthClientId { get; set; }

        // ----------------------------------------------------------------
        // Smart Presets — Provider-Erkennung anhand der Email-Domain
        // Für die häufigsten Provider sind Server-Einstellungen direkt
        // hinterlegt, sodass der User nur Email + AuthType auswählen muss.
        // ----------------------------------------------------------------
        public static readonly Dictionary<string, (string Server, int Port)> KnownProviders = new()
        {
            { "gmail.com",       ("imap.gmail.com",            993) },
            { "googlemail.com",  ("imap.gmail.com",            993) },
            { "web.de",          ("imap.web.de",               993) },
            { "gmx.de",          ("imap.gmx.net",              993) },
            { "gmx.net",         ("imap.gmx.net",              993) },
            { "gmx.at",          ("imap.gmx.net",              993) },
            { "outlook.com",     ("outlook.office365.com",     993) },
            { "hotmail.com",     ("outlook.office365.com",     993) },
            { "live.com",        ("outlook.office365.com",     993) },
            { "yahoo.com",       ("imap.mail.yahoo.com",       993) },
            { "yahoo.de",        ("imap.mail.yahoo.com",       993) },
            { "t-online.de",     ("secureimap.t-online.de",    993) },
            { "freenet.de",      ("mx.freenet.de",             993) },
            { "posteo.de",       ("posteo.de",                 993) },
            { "mailbox.org",     ("imap.mailbox.org",          993) },
            { "ionos.de",        ("imap.ionos.de",             993) },
            { "1und1.de",        ("imap.1und1.de",             993) },
        };

        /// <summary>
        /// Returns the preset server and port for a known mail domain, or null when the domain is
        /// unknown.
        /// </summary>
        public static (string Server, int Port)? DetectProvider(string emailAddress)
        {
            string? domain = emailAddress?.Split('@').LastOrDefault()?.ToLowerInvariant();
            // Only a null address gets here; an empty string still goes on to a failed lookup and
            // returns null.
            if (domain == null) return null;
            // The explicit nullable cast lets both branches of the conditional share the type
            // (string, int)?. Domains missing from KnownProviders are looked up in ProviderDefaults.
            return KnownProviders.TryGetValue(domain, out var preset) || ProviderDefaults.TryGetValue(domain, out preset)
                ? preset : (((string, int)?)null);
        }

        public string AccountColor { get; set; } = "#1565C0";
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Folder names are separated by semicolons; the default syncs INBOX and Sent.
        /// </summary>
        public string FoldersToSync { get; set; } = "INBOX;Sent";
        // JSON dictionary: { "INBOX": "1234", "Sent": "987" }
        public string LastSyncState { get; set; } = "{}";
        /// <summary>
        /// Stored in UTC; display code converts it with ToLocalTime.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastSyncAt { get; set; }

        /// <summary>
        /// Assumes LastSyncAt is UTC, since it is shifted to local time before formatting.
        /// </summary>
        public string LastSyncDisplay =>
            LastSyncAt.HasValue ? LastSyncAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "Noch nie";

        public List<Email> Emails { get; set; } = new();
    }
}
