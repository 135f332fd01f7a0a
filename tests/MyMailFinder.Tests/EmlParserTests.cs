/*
 * Feeds raw .eml text through EmlParserService and checks the resulting Email: header fields, a
 * fallback Message-ID, direction, date checks and the text of an HTML-only body. Parse turns the
 * text into a UTF-8 stream with CRLF line ends, as mail uses, and parses it for account 7.
 */
using System.Text;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

public class EmlParserTests
{
    private static readonly EmlParserService Parser = new();

    private static Email Parse(string eml, string accountEmail = "ich@example.org") =>
        Parser.ParseFromStream(new MemoryStream(Encoding.UTF8.GetBytes(eml.ReplaceLineEndings("\r\n"))), 7, accountEmail);

    [Fact]
    public void TakesTheFieldsOfTheMessage()
    {
        var email = Parse("""
            Received: from mx.example.com by mail.example.org; Tue, 05 Mar 2024 11:30:00 +0100 (CET)
            From: Anna Berg <anna@example.com>
            To: Ich <ich@example.org>, bob@example.net
            Cc: Carl <carl@example.net>
            Subject: Angebot Dach
            Date: Tue, 05 Mar 2024 10:00:00 +0100
            Message-ID: <m1@example.com>
            In-Reply-To: <m0@example.org>
            References: <a@example.org> <m0@example.org>

            Guten Tag
            """);

        // Angle brackets are stripped from IDs, References keeps its order joined by spaces, and
        // address lists are joined with "; ", a recipient without a display name giving its
        // address as name.
        Assert.Equal(7, email.AccountId);
        Assert.Equal("m1@example.com", email.MessageId);
        Assert.Equal("m0@example.org", email.InReplyTo);
        Assert.Equal("a@example.org m0@example.org", email.References);
        Assert.Equal(("anna@example.com", "Anna Berg"), (email.SenderAddress, email.SenderName));
        Assert.Equal("ich@example.org; bob@example.net", email.ToAddresses);
        Assert.Equal("Ich; bob@example.net", email.ToNames);
        Assert.Equal(("carl@example.net", "Carl"), (email.CcAddresses, email.CcNames));
        Assert.Equal("Angebot Dach", email.Subject);
        Assert.Equal("Guten Tag", email.BodyText.Trim());
        // The Date header is converted to UTC, one hour back for +0100, while the received date
        // comes from the Received header, 11:30 +0100 giving 10:30 UTC.
        Assert.Equal(new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc), email.SentDate);
        Assert.Equal(new DateTime(2024, 3, 5, 10, 30, 0, DateTimeKind.Utc), email.ReceivedDate);
        Assert.Equal(EmailDirection.Incoming, email.Direction);
    }

    [Fact]
    public void AMessageWithoutMessageIdGetsAStableFallbackId()
    {
        const string eml = """
            From: anna@example.com
            To: bob@example.net
            Subject: Ohne Kennung
            Date: Tue, 05 Mar 2024 10:00:00 +0000

            Text
            """;

        var first = Parse(eml);

        // The same text gives the same fallback ID and a changed subject another, so the ID is
        // derived from the content, not drawn at random.
        Assert.StartsWith("fallback-", first.MessageId);
        Assert.Equal(first.MessageId, Parse(eml).MessageId);
        Assert.NotEqual(first.MessageId, Parse(eml.Replace("Ohne Kennung", "Andere")).MessageId);
    }

    /// <summary>
    /// The account address is compared without regard to case; an empty one never makes a mail
    /// outgoing.
    /// </summary>
    [Theory]
    [InlineData("ich@example.org", true)]
    [InlineData("ICH@Example.org", true)]
    [InlineData("", false)]
    public void DirectionComesFromTheAccountAddress(string accountEmail, bool outgoing)
    {
        var email = Parse("""
            From: ich@example.org
            To: bob@example.net
            Subject: Rechnung

            Text
            """, accountEmail);

        Assert.Equal(outgoing ? EmailDirection.Outgoing : EmailDirection.Incoming, email.Direction);
    }

    /// <summary>
    /// A year far in the past or far in the future is dropped to null, in the Date and in the
    /// Received header alike.
    /// </summary>
    [Theory]
    [InlineData("Mon, 01 Jan 1979 10:00:00 +0000")]
    [InlineData("Mon, 01 Jan 2125 10:00:00 +0000")]
    public void ImplausibleDatesAreDropped(string date)
    {
        var email = Parse($"""
            Received: from a by b; {date}
            From: anna@example.com
            Subject: Alt
            Date: {date}

            Text
            """);

        Assert.Null(email.SentDate);
        Assert.Null(email.ReceivedDate);
    }

    [Fact]
    public void AnHtmlOnlyBodyGivesItsText()
    {
        var email = Parse("""
            From: anna@example.com
            Subject: Newsletter
            Content-Type: text/html; charset=utf-8

            <html><head><style>p { color: red; }</style></head><body><p>Erste&nbsp;Zeile</p><p>Zweite<br>Dritte &amp; mehr</p><script>alert(1)</script></body></html>
            """);

        // Style and script content is dropped, paragraphs and br become line breaks, &amp; is
        // decoded and &nbsp; kept as a no-break space, while BodyHtml keeps the markup.
        Assert.Equal("Erste\u00a0Zeile\nZweite\nDritte & mehr", email.BodyText);
        Assert.Contains("<p>", email.BodyHtml);
    }
}
