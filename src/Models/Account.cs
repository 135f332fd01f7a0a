/*
 * Holds a static lookup from the domain part of a mail address to an IMAP host and port.
 */
using System.Collections.Generic;
using System.Linq;

namespace MyMailFinder.Models
{
    public partial class Account
    {
        /// <summary>
        /// The dictionary uses the default ordinal, case-sensitive string comparer, so every key is
        /// lowercase and a lookup only hits with an already lowercased domain. Most entries use
        /// port 993 on a remote host. The two Proton domains point to the loopback address on port
        /// 1143 instead. Aliases of one provider share a host, for example gmail.com and
        /// googlemail.com.
        /// </summary>
        public static readonly Dictionary<string, (string Imap, int Port)> ProviderDefaults = new()
        {
            ["gmail.com"] = ("imap.gmail.com", 993),
            ["googlemail.com"] = ("imap.gmail.com", 993),
            ["outlook.com"] = ("outlook.office365.com", 993),
            ["hotmail.com"] = ("outlook.office365.com", 993),
            ["office365.com"] = ("outlook.office365.com", 993),
            ["web.de"] = ("imap.web.de", 993),
            ["gmx.de"] = ("imap.gmx.net", 993),
            ["gmx.net"] = ("imap.gmx.net", 993),
            ["t-online.de"] = ("secureimap.t-online.de", 993),
            ["freenet.de"] = ("mx.freenet.de", 993),
            ["yahoo.com"] = ("imap.mail.yahoo.com", 993),
            ["yahoo.de"] = ("imap.mail.yahoo.com", 993),
            ["aol.com"] = ("imap.aol.com", 993),
            ["icloud.com"] = ("imap.mail.me.com", 993),
            ["me.com"] = ("imap.mail.me.com", 993),
            ["mail.de"] = ("imap.mail.de", 993),
            ["arcor.de"] = ("imap.arcor.de", 993),
            ["1und1.de"] = ("imap.1und1.de", 993),
            ["posteo.de"] = ("posteo.de", 993),
            ["mailbox.org"] = ("imap.mailbox.org", 993),
            ["protonmail.com"] = ("127.0.0.1", 1143),
            ["proton.me"] = ("127.0.0.1", 1143),
        };
    }
}
