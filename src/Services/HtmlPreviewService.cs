/*
 * Prepares stored HTML bodies for a WebView2 preview. Images referenced by cid: are inlined as
 * data URIs loaded from the .eml file. Active content is then stripped with MimeKit's HtmlToHtml.
 * If remote images remain and allowExternal is false, a banner is inserted whose button posts
 * 'allowExternal' to the host. Finally the markup is either wrapped into a full document or
 * patched in place. PrepareHtmlFile writes the result to a temp file named after the email id.
 */
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Text;

namespace MyMailFinder.Services;

public class HtmlPreviewService
{
    public string PrepareHtml(string bodyHtml, string emlFilePath, long emailId, bool allowExternal = false)
    {
        if (string.IsNullOrEmpty(bodyHtml))
            return "<html><body></body></html>";

        var html = bodyHtml;

        if (!string.IsNullOrEmpty(emlFilePath) && File.Exists(emlFilePath))
        {
            try
            {
                var message = MimeMessage.Load(emlFilePath);
                html = ReplaceCidWithBase64(message, html);
            }
            catch (Exception)
            {
                // CID replacement failed, use HTML as-is with raw CID references
            }
        }

        // Cleanup runs after the cid inlining. The check that follows only matches http(s) image
        // sources, so images already turned into data URIs never trigger the banner.
        html = RemoveActiveContent(html);

        // Detect external content (Tracking-Pixel, Remote-Images) and show a notice banner
        var hasExternalImages = Regex.IsMatch(html, @"<img[^>]+src\s*=\s*[""']https?://", RegexOptions.IgnoreCase);
        // The allowExternal flag only decides whether the banner is added; the markup itself is
        // passed through unchanged either way.
        var securityBanner = hasExternalImages && !allowExternal
            ? @"<div style=""background:#FFF3E0;border-left:4px solid #E65100;
                        padding:6px 12px;margin-bottom:8px;font-size:11px;
                        font-family:'Segoe UI',sans-serif;color:#5D4037;
                        display:flex;align-items:center;justify-content:space-between;"">
                    <span>🔒 Externe Inhalte wurden blockiert (Tracking-Schutz).</span>
                    <button onclick=""window.chrome.webview.postMessage('allowExternal')""
                        style=""margin-left:16px;padding:3px 10px;font-size:11px;cursor:pointer;
                               border:1px solid #E65100;background:#fff;color:#E65100;
                               border-radius:3px;font-family:'Segoe UI',sans-serif;"">
                        Externe Inhalte laden
                    </button>
                   </div>"
            : string.Empty;

        // Ensure valid HTML structure for WebView2
        if (!html.Contains("<meta", StringComparison.OrdinalIgnoreCase))
        {
            // With no meta tag at all, the body is treated as a fragment. For example, '<p>Hi</p>'
            // is wrapped in a full document that sets the charset and a default font. Otherwise,
            // the image style goes before every '</head>', and the banner goes after every opening
            // body tag.
            html = "<html><head><meta charset=\"utf-8\"><style>body { font-family: 'Segoe UI', sans-serif; font-size: 13px; padding: 12px; }" +
                   "img { max-width: 100%; height: auto; }</style></head><body>" + securityBanner + html + "</body></html>";
        }
        else
        {
            html = html.Replace("</head>", "<style>img { max-width: 100%; height: auto; }</style></head>");
            html = Regex.Replace(html, @"<body[^>]*>", m => m.Value + securityBanner, RegexOptions.IgnoreCase);
        }

        return html;
    }

    public string PrepareHtmlFile(string bodyHtml, string emlFilePath, long emailId)
    {
        var preparedHtml = PrepareHtml(bodyHtml, emlFilePath, emailId);

        var tempDir = Path.Combine(Path.GetTempPath(), "MyMailFinder_Preview");
        Directory.CreateDirectory(tempDir);

        // The name depends only on the id, so previewing the same email again overwrites its
        // earlier file.
        var tempPath = Path.Combine(tempDir, $"email_{emailId}.html");
        File.WriteAllText(tempPath, preparedHtml, System.Text.Encoding.UTF8);

        return tempPath;
    }

    private string ReplaceCidWithBase64(MimeMessage message, string html)
    {
        var parts = new List<MimePart>();
        CollectMimeParts(message.Body, parts);

        // 1. cid:<Content-ID> references (RFC 2392 - exact match)
        foreach (var part in parts.Where(p => !string.IsNullOrEmpty(p.ContentId) && p.Content != null))
        {
            var mime = part.ContentType?.MimeType ?? "image/jpeg";
            if (!mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                continue;

            // Angle brackets are trimmed because Content-ID headers often carry them while cid:
            // URLs don't. The URL-escaped form is also replaced to catch references written
            // percent-encoded.
            var contentId = part.ContentId!.Trim('<', '>');
            var dataUri = PartToDataUri(part, mime);
            if (dataUri is not null)
            {
                html = html.Replace("cid:" + contentId, dataUri, StringComparison.OrdinalIgnoreCase);
                html = html.Replace("cid:" + Uri.EscapeDataString(contentId), dataUri, StringComparison.OrdinalIgnoreCase);
            }
        }

        // 2. cid: references without matching Content-ID (some mailers use filenames)
        //    Match cid:<identifier> where identifier is the base name (before any @...)
        var cidRegex = new Regex(@"cid:([^\s""'<>]+)", RegexOptions.IgnoreCase);
        // Matches come from the HTML as it stood after the first pass, so exact Content-ID hits
        // are already gone. For 'cid:logo.png@abc', the part before '@' is 'logo.png', and a part
        // whose FileName equals that or the whole reference is inlined. A repeated reference finds
        // nothing left to replace.
        foreach (Match match in cidRegex.Matches(html))
        {
            var cidRef = match.Groups[1].Value;
            // The part before @ is often the file name
            var fileName = cidRef.Contains('@') ? cidRef.Split('@')[0] : cidRef;

            // Find matching part by FileName (case-insensitive match)
            var matchingPart = parts.FirstOrDefault(p =>
                p.Content != null &&
                p.ContentType?.MimeType?.StartsWith("image/") == true &&
                (string.Equals(p.FileName, fileName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(p.FileName, cidRef, StringComparison.OrdinalIgnoreCase)));

            if (matchingPart is not null)
            {
                var mime = matchingPart.ContentType?.MimeType ?? "image/jpeg";
                var dataUri = PartToDataUri(matchingPart, mime);
                if (dataUri is not null)
                {
                    // Replace all occurrences of this cid reference
                    html = html.Replace("cid:" + cidRef, dataUri);
                }
            }
        }

        return html;
    }

    private static string RemoveActiveContent(string html)
    {
        var converter = new HtmlToHtml
        {
            HtmlTagCallback = FilterActiveContent
        };
        return converter.Convert(html);
    }

    private static void FilterActiveContent(HtmlTagContext ctx, HtmlWriter htmlWriter)
    {
        if (ctx.TagId is HtmlTagId.Script or HtmlTagId.IFrame or HtmlTagId.Frame or HtmlTagId.FrameSet
            or HtmlTagId.Object or HtmlTagId.Embed or HtmlTagId.Applet)
        {
            // The listed tags are dropped together with their end tags and everything inside them.
            ctx.DeleteTag = true;
            ctx.DeleteEndTag = true;
            ctx.SuppressInnerContent = true;
            return;
        }

        if (ctx.IsEndTag)
        {
            ctx.WriteTag(htmlWriter, true);
            return;
        }

        // Passing false writes only the tag name. The loop below copies the attributes, skipping
        // every attribute whose name starts with 'on' and any value that begins with 'javascript:'
        // once whitespace is removed, such as 'java script:'.
        ctx.WriteTag(htmlWriter, false);
        foreach (var attribute in ctx.Attributes)
        {
            if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                continue;
            if (attribute.Value is not null &&
                Regex.Replace(attribute.Value, @"\s+", "").StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                continue;
            htmlWriter.WriteAttribute(attribute);
        }
    }

    /// <summary>
    /// The part is decoded from its transfer encoding back to raw bytes before base64 encoding. If
    /// decoding fails, null is returned and the caller leaves that cid reference as it was.
    /// </summary>
    private string? PartToDataUri(MimePart part, string mimeType)
    {
        try
        {
            using var stream = new MemoryStream();
            part.Content.DecodeTo(stream);
            var bytes = stream.ToArray();
            var base64 = Convert.ToBase64String(bytes);
            return $"data:{mimeType};base64,{base64}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The walk is depth-first through nested multiparts and collects leaf parts in document order.
    /// An entity that is neither a Multipart nor a MimePart contributes nothing.
    /// </summary>
    private void CollectMimeParts(MimeEntity? entity, System.Collections.Generic.List<MimePart> parts)
    {
        if (entity is null) return;
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
                CollectMimeParts(child, parts);
        }
        else if (entity is MimePart part)
        {
            parts.Add(part);
        }
    }
}
