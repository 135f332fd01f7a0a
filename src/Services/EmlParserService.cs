/*
 * Converts MIME messages, read from an .eml file, a stream or an already loaded MimeMessage, into
 * Models.Email records with attachment metadata, and writes messages back to disk as .eml files.
 * All three parse entry points go through MapToEmail, which fills each field using small static
 * helpers for addresses, dates, direction, a fallback Message-ID and plain text derived from HTML.
 * Only the file entry point passes a source path, so only it fills FileSize. The other two leave
 * FileSize at 0 until the SaveAsEml overload that takes an Email writes the saved file's length
 * into it.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MyMailFinder.Models;
using File = System.IO.File;

namespace MyMailFinder.Services;

public class EmlParserService
{
    public Models.Email ParseEmlFile(string filePath, long accountId, string accountEmail)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"EML file not found: {filePath}");

        var message = MimeMessage.Load(filePath);
        return MapToEmail(message, accountId, accountEmail, filePath);
    }

    public Models.Email ParseFromStream(Stream stream, long accountId, string accountEmail)
    {
        var message = MimeMessage.Load(stream);
        return MapToEmail(message, accountId, accountEmail);
    }

    public Models.Email ParseMimeMessage(MimeMessage message, long accountId, string accountEmail)
    {
        return MapToEmail(message, accountId, accountEmail);
    }

    private Models.Email MapToEmail(MimeMessage message, long accountId, string accountEmail, string? sourceFilePath = null)
    {
        // Missing headers become empty strings rather than null, while the two dates may be null.
        // BodyText prefers the text/plain body and otherwise uses text stripped from the HTML
        // body. Sender address, sender name and direction all come from the first mailbox in From.
        var email = new Models.Email
        {
            AccountId = accountId,
            MessageId = message.MessageId ?? GenerateFallbackMessageId(message),
            InReplyTo = message.InReplyTo ?? string.Empty,
            // References is a space-separated list of message-id references.
            References = message.References is not null
                ? string.Join(" ", message.References)
                : string.Empty,
            SenderAddress = message.From?.Mailboxes?.FirstOrDefault()?.Address ?? string.Empty,
            SenderName = (message.From?.Mailboxes?.FirstOrDefault() as InternetAddress)?.Name ?? string.Empty,
            ToAddresses = FormatAddresses(message.To),
            ToNames = FormatNames(message.To),
            CcAddresses = FormatAddresses(message.Cc),
            CcNames = FormatNames(message.Cc),
            Subject = message.Subject ?? string.Empty,
            BodyText = message.TextBody ?? ExtractTextFromHtml(message.HtmlBody) ?? string.Empty,
            BodyHtml = message.HtmlBody ?? string.Empty,
            SentDate = SanitizeDate(message.Date),
            ReceivedDate = GetReceivedDate(message),
            HasAttachments = message.Attachments.Any(),
            Direction = DetermineDirection(message.From?.Mailboxes?.FirstOrDefault()?.Address, accountEmail),
            FileSize = sourceFilePath is not null ? new FileInfo(sourceFilePath).Length : 0
        };

        // Each attachment is decoded into memory only to measure it, so Size counts decoded bytes
        // rather than the larger base64 form in the file. Attachments that are not a MimePart keep
        // the model's default Size.
        foreach (var att in message.Attachments)
        {
            var attachment = new Models.Attachment
            {
                FileName = att.ContentDisposition?.FileName ?? (att as MimePart)?.FileName ?? "unnamed",
                ContentType = att.ContentType?.MimeType ?? "application/octet-stream"
            };

            if (att is MimePart part)
            {
                using var stream = new MemoryStream();
                part.Content?.DecodeTo(stream);
                attachment.Size = stream.Length;
            }

            email.Attachments.Add(attachment);
        }

        return email;
    }

    public void SaveAsEml(MimeMessage message, string outputPath)
    {
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        message.WriteTo(outputPath);
    }

    /// <summary>
    /// The length is read back from disk after writing, so an email built from a stream or a
    /// MimeMessage, whose FileSize starts at 0, gets the size of the file it is now stored in.
    /// </summary>
    public long SaveAsEml(MimeMessage message, string outputPath, Models.Email email)
    {
        SaveAsEml(message, outputPath);
        var fileSize = new FileInfo(outputPath).Length;
        email.FileSize = fileSize;
        return fileSize;
    }

    /// <summary>
    /// Used only when the message has no Message-ID. The same sender, To list, subject and date
    /// always hash to the same ID, so importing an identical message twice gives the same key.
    /// SHA-256 yields 32 bytes, which is 64 hex characters; the first 32 are kept and lower-cased,
    /// giving 'fallback-' followed by 32 characters.
    /// </summary>
    private static string GenerateFallbackMessageId(MimeMessage message)
    {
        // SHA-256 hash of sender + recipients + subject + date as stable fallback ID
        var senderEmail = message.From?.Mailboxes?.FirstOrDefault()?.Address ?? string.Empty;
        var recipientEmails = string.Join(",", message.To?.Mailboxes?.Select(m => m.Address) ?? Enumerable.Empty<string>());
        var subject = message.Subject ?? string.Empty;
        var date = message.Date.ToString("o"); // ISO 8601

        var composite = $"{senderEmail}|{recipientEmails}|{subject}|{date}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(composite));
        return $"fallback-{Convert.ToHexString(hash)[..32].ToLowerInvariant()}";
    }

    /// <summary>
    /// A message is Outgoing only when the first From address equals the account address, ignoring
    /// case. A blank sender or a blank account address counts as Incoming.
    /// </summary>
    private static EmailDirection DetermineDirection(string? senderAddress, string accountEmail)
    {
        if (string.IsNullOrWhiteSpace(senderAddress) || string.IsNullOrWhiteSpace(accountEmail))
            return EmailDirection.Incoming;

        return senderAddress.Equals(accountEmail, StringComparison.OrdinalIgnoreCase)
            ? EmailDirection.Outgoing
            : EmailDirection.Incoming;
    }

    /// <summary>
    /// Validates and sanitizes an EML date. Returns null if the date is missing (MinValue)
    /// or implausible (year before 1980 or after current year + 1).
    /// </summary>
    private static DateTime? SanitizeDate(DateTimeOffset dto)
    {
        if (dto == DateTimeOffset.MinValue)
            return null;

        var utcDate = dto.UtcDateTime;
        // For example, if the current UTC year is Y, year Y+1 is kept, but Y+2 and 1979 both
        // return null and are stored as unknown.
        if (utcDate.Year < 1980 || utcDate.Year > DateTime.UtcNow.Year + 1)
            return null;

        return utcDate;
    }

    /// <summary>
    /// Extracts the actual receive date from the Received header (timestamp after "; ").
    /// Falls back to null if no valid Received header is found.
    /// </summary>
    private static DateTime? GetReceivedDate(MimeMessage message)
    {
        // Each relay prepends its own Received header, so the first one is normally the final
        // delivery hop. Its timestamp follows the last semicolon, and that trimmed text is handed
        // to DateUtils.
        var receivedHeader = message.Headers.FirstOrDefault(h => h.Field == "Received");

        if (receivedHeader is not null)
        {
            var value = receivedHeader.Value;
            var lastSemicolon = value.LastIndexOf(';');
            if (lastSemicolon >= 0)
            {
                var timestampStr = value.Substring(lastSemicolon + 1).Trim();
                // MimeKit reads the RFC 5322 form with English names and a trailing zone comment
                // such as "(CET)", whatever the current culture.
                if (MimeKit.Utils.DateUtils.TryParse(timestampStr, out var dto))
                {
                    var utcDate = dto.UtcDateTime;
                    // This uses the same plausibility window as SanitizeDate. An unparsable
                    // timestamp, an out-of-range timestamp or a missing header all give null.
                    if (utcDate.Year >= 1980 && utcDate.Year <= DateTime.UtcNow.Year + 1)
                        return utcDate;
                }
            }
        }
        return null;
    }

    private static string FormatAddresses(InternetAddressList? list)
    {
        if (list is null || list.Count == 0) return string.Empty;
        return string.Join("; ", list.Mailboxes.Select(m => m.Address));
    }

    private static string FormatNames(InternetAddressList? list)
    {
        if (list is null || list.Count == 0) return string.Empty;
        // A mailbox with no display name falls back to its address, so the names string has the
        // same number of '; '-separated entries, in the same order, as the addresses string from
        // FormatAddresses.
        return string.Join("; ", list.Mailboxes.Select(m => !string.IsNullOrEmpty(m.Name) ? m.Name : m.Address));
    }

    /// <summary>
    /// Order matters here. Style and script blocks are removed first so their contents don't
    /// survive tag stripping. Line breaks are inserted before the tags vanish. Entities are decoded
    /// last, so '&amp;lt;b&amp;gt;' stays as the literal text '&lt;b&gt;' instead of being stripped
    /// as a tag.
    /// </summary>
    private static string? ExtractTextFromHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;

        // Remove style/script tags with content
        var text = Regex.Replace(html, @"<(style|script)[^>]*>.*?</\1>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Replace block elements with newlines
        text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"</(p|div|tr|li)>", "\n", RegexOptions.IgnoreCase);
        // Strip remaining tags
        text = Regex.Replace(text, @"<[^>]+>", "");
        // Decode HTML entities
        text = WebUtility.HtmlDecode(text);
        // Collapse whitespace
        text = Regex.Replace(text, @"[ \t]+", " ");
        // Traced example: '<p>A &amp; B</p><p>C</p>' becomes 'A & B\nC\n', and Trim then yields 'A
        // & B\nC'. Runs of three or more newlines shrink to a single blank line.
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        return text.Trim();
    }

}
