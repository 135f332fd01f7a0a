/*
 * Tests the HTML preview service and the settings store. Each preview test passes markup, an .eml
 * path and a number to PrepareHtml and checks what survives: active content is stripped, cid
 * images come back as data URIs read from the stored message, and external images are held back
 * behind a banner. PrepareHtmlFile must write exactly what PrepareHtml returns. The settings test
 * round-trips Save and Load through settings.json in the program's data folder.
 */
using MimeKit;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

public class PreviewAndSettingsTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so no preview state carries from one test
    /// to the next.
    /// </summary>
    private readonly HtmlPreviewService _preview = new();

    [Fact]
    public void PreviewRemovesScriptsFramesHandlersAndJavascriptLinks()
    {
        // Each kind of active content sits beside plain text and one ordinary link, so the test
        // can show that removal keeps harmless markup intact.
        var html = _preview.PrepareHtml(
            "<p onclick=\"steal()\">Hallo</p><script>alert(1)</script><iframe src=\"https://example.com/f\"></iframe>" +
            "<a href=\"java script:evil()\">Link</a><a href=\"https://example.org/\">Web</a>", "", 1);

        Assert.Contains("Hallo", html);
        Assert.Contains("href=\"https://example.org/\"", html);
        // These are substring checks, so both the tags and the text of their payloads must be gone
        // from the output, not just disabled.
        foreach (var removed in new[] { "steal()", "alert(1)", "<iframe", "evil()" })
            Assert.DoesNotContain(removed, html);
    }

    [Fact]
    public void PreviewInlinesEmbeddedImagesFromTheStoredEml()
    {
        using var dir = new TempDir();
        var image = new byte[] { 0x89, 0x50, 0x4E, 0x47, 7, 7, 7 };
        var builder = new BodyBuilder { HtmlBody = "<p>Logo:</p><img src=\"cid:logo@firma\">" };
        // The ContentId matches the cid: reference in HtmlBody; that shared id is how the preview
        // pairs the image tag with the embedded part.
        builder.LinkedResources.Add("logo.png", image).ContentId = "logo@firma";
        var message = Mail.Create("anna@example.org", "bob@example.net", "Logo", "");
        message.Body = builder.ToMessageBody();
        // The message goes to disk because PrepareHtml gets only the HTML string and this path, so
        // it can only find the image part by reading the file.
        message.WriteTo(dir.File("logo.eml"));

        var html = _preview.PrepareHtml(message.HtmlBody, dir.File("logo.eml"), 2);

        // The expected data URI is built from the same bytes, so any change to the image bytes or
        // their encoding fails the match.
        Assert.Contains($"src=\"data:image/png;base64,{Convert.ToBase64String(image)}\"", html);
        Assert.DoesNotContain("cid:", html);
    }

    [Fact]
    public void ExternalImagesAreBlockedWithABannerUnlessAllowed()
    {
        const string body = "<p>Newsletter</p><img src=\"https://tracker.example.com/pixel.gif\">";

        // Three cases: blocked by default, no banner when allowExternal is set, and no banner when
        // there is no external image.
        Assert.Contains("Externe Inhalte wurden blockiert", _preview.PrepareHtml(body, "", 3));
        Assert.DoesNotContain("Externe Inhalte wurden blockiert", _preview.PrepareHtml(body, "", 3, allowExternal: true));
        Assert.DoesNotContain("Externe Inhalte wurden blockiert", _preview.PrepareHtml("<p>Nur Text</p>", "", 3));
    }

    [Fact]
    public void TheBrowserGetsAFileWithThePreparedPage()
    {
        const string body = "<p>Im Browser</p><script>alert(2)</script>";

        // PrepareHtmlFile returns a path, and its content must equal PrepareHtml for the same
        // arguments.
        var path = _preview.PrepareHtmlFile(body, "", 987654321);

        Assert.Equal(_preview.PrepareHtml(body, "", 987654321), File.ReadAllText(path));
    }

    [Fact]
    public void SettingsAreKeptAndAMissingOrBrokenFileGivesTheDefaults()
    {
        var file = Path.Combine(AppConfig.AppDataPath, "settings.json");
        // The file is removed first so that Load starts with no settings file.
        File.Delete(file);
        var defaults = AppSettings.Load();
        Assert.Equal((false, 15), (defaults.AutoSyncEnabled, defaults.AutoSyncIntervalMinutes));

        new AppSettings { AutoSyncEnabled = true, AutoSyncIntervalMinutes = 30 }.Save();
        var saved = AppSettings.Load();
        Assert.Equal((true, 30), (saved.AutoSyncEnabled, saved.AutoSyncIntervalMinutes));

        // Invalid JSON must make Load fall back to the defaults of false and 15 instead of
        // throwing.
        File.WriteAllText(file, "{ kaputt");
        var broken = AppSettings.Load();
        Assert.Equal((false, 15), (broken.AutoSyncEnabled, broken.AutoSyncIntervalMinutes));
    }
}
