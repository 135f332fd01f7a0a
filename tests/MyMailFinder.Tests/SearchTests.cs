/*
 * Tests search, filters, notes, statistics and thread lookup of the database in a temporary
 * Archive. Store writes Email records directly through InsertEmail, without the parser. Ids sorts
 * the matching ids, so set checks do not depend on result order. The sort-order tests read
 * SearchWithFilter directly. Dates are fixed, so the expected order of results can be traced by
 * hand.
 */
using MyMailFinder.Models;

namespace MyMailFinder.Tests;

/// <summary>
/// Search and filters as MainWindow.PerformSearch and BuildFilter use them, on mails stored as the
/// sync stores them.
/// </summary>
public class SearchTests
{
    /// <summary>
    /// Each call gets a fresh random message id unless one is passed, so mails only form threads
    /// through ids a test sets on purpose. SpecifyKind labels the date as UTC without converting
    /// it.
    /// </summary>
    internal static Email Store(Archive archive, string from, string to, string subject, string body, DateTime sent,
        string folder = "INBOX", EmailDirection direction = EmailDirection.Incoming, bool attachments = false,
        long? accountId = null, string cc = "", string? messageId = null, string inReplyTo = "", string references = "")
    {
        var email = new Email
        {
            AccountId = accountId ?? archive.ManualAccountId,
            MessageId = messageId ?? Guid.NewGuid().ToString("N"),
            InReplyTo = inReplyTo,
            References = references,
            Folder = folder,
            SenderAddress = from,
            ToAddresses = to,
            CcAddresses = cc,
            Subject = subject,
            BodyText = body,
            SentDate = DateTime.SpecifyKind(sent, DateTimeKind.Utc),
            Direction = direction,
            HasAttachments = attachments,
        };
        archive.Db.InsertEmail(email);
        return email;
    }

    /// <summary>
    /// Order sorts ascending, so the expected arrays list ids in insertion order.
    /// </summary>
    private static List<long> Ids(Archive archive, SearchFilter filter) =>
        archive.Db.SearchWithFilter(filter).Select(e => e.Id).Order().ToList();

    [Fact]
    public void AllTermsMustMatchAndShortTermsMatchInsideWords()
    {
        using var archive = new Archive();
        var offer = Store(archive, "anna@example.org", "bob@example.net", "Dachsanierung Angebot", "Ziegel rot", new DateTime(2024, 3, 5));
        var bill = Store(archive, "anna@example.org", "bob@example.net", "Dachsanierung Rechnung", "Betrag laut Kosten-Voranschlag", new DateTime(2024, 3, 6));

        // All terms must match: both mails contain "dachsanierung", and only the offer also has
        // "angebot".
        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { SearchText = "dachsanierung angebot" }));
        Assert.Equal(new[] { bill.Id }, Ids(archive, new SearchFilter { SearchText = "Dachs Rechn" }));
        // "ch" lies inside "Dachsanierung" and "zi" inside "Ziegel", so short terms match in the
        // middle of a word.
        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { SearchText = "ch zi" }));
        // "sanierung" also lies inside "Dachsanierung", yet nothing matches, while "Dachs" at the
        // start of that word does match in the line above.
        Assert.Empty(Ids(archive, new SearchFilter { SearchText = "sanierung" }));
        Assert.Equal(new[] { bill.Id }, Ids(archive, new SearchFilter { SearchText = "Kosten-Voranschlag" }));
    }

    [Fact]
    public void EachFilterFieldNarrowsTheResult()
    {
        using var archive = new Archive();
        var other = archive.Db.InsertAccount(new Account { EmailAddress = "zweit@example.org", ImapServer = "imap.example.org" });
        var offer = Store(archive, "anna@example.org", "bob@example.net", "Angebot Dach", "Ziegel rot", new DateTime(2024, 3, 5, 18, 0, 0));
        var reply = Store(archive, "ich@firma.de", "anna@example.org", "Re: Angebot Dach", "Danke", new DateTime(2024, 3, 6, 9, 0, 0),
            folder: "Sent", direction: EmailDirection.Outgoing, attachments: true);
        var bill = Store(archive, "carl@example.com", "dora@example.com", "Rechnung", "Betrag", new DateTime(2024, 2, 1),
            accountId: other, cc: "bob@example.net");

        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { SenderContains = "anna" }));
        // The bill is addressed to dora and only has bob in Cc, so the recipient filter also
        // searches Cc.
        Assert.Equal(new[] { offer.Id, bill.Id }, Ids(archive, new SearchFilter { RecipientContains = "bob@" }));
        // Sender and recipient given together do not act as AND. The expected ids hold the offer,
        // which was sent to bob, and the reply, which runs from ich@firma to anna.
        Assert.Equal(new[] { offer.Id, reply.Id }, Ids(archive, new SearchFilter { SenderContains = "anna", RecipientContains = "ich@firma" }));
        Assert.Equal(new[] { offer.Id, reply.Id }, Ids(archive, new SearchFilter { SubjectContains = "Dach" }));
        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { BodyContains = "ziegel" }));
        // DateTo is midnight on 5 March, yet the offer sent at 18:00 that day is included, so
        // DateTo covers its whole day.
        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { DateFrom = new DateTime(2024, 3, 1), DateTo = new DateTime(2024, 3, 5) }));
        Assert.Equal(new[] { reply.Id }, Ids(archive, new SearchFilter { Direction = EmailDirection.Outgoing }));
        Assert.Equal(new[] { reply.Id }, Ids(archive, new SearchFilter { Folder = "Sent" }));
        Assert.Equal(new[] { reply.Id }, Ids(archive, new SearchFilter { HasAttachments = true }));
        // false is a real filter, not "no filter": it returns only the mails without attachments.
        Assert.Equal(new[] { offer.Id, bill.Id }, Ids(archive, new SearchFilter { HasAttachments = false }));
        Assert.Equal(new[] { bill.Id }, Ids(archive, new SearchFilter { AccountId = other }));
        // The reply's subject also contains "Angebot", but it is in Sent, so the folder removes
        // it.
        Assert.Equal(new[] { offer.Id }, Ids(archive, new SearchFilter { SearchText = "angebot", Folder = "INBOX" }));
    }

    [Fact]
    public void NotesAreFoundBySearchAndByTheNotesFilterAndTheDueDateSortsBothWays()
    {
        using var archive = new Archive();
        var early = Store(archive, "anna@example.org", "bob@example.net", "Eins", "Text", new DateTime(2024, 3, 1));
        var undated = Store(archive, "anna@example.org", "bob@example.net", "Zwei", "Text", new DateTime(2024, 3, 2));
        var late = Store(archive, "anna@example.org", "bob@example.net", "Drei", "Text", new DateTime(2024, 3, 3));
        archive.Db.SaveNotes(early.Id, "Rückruf bei Herrn Kühn", new DateTime(2024, 4, 1, 9, 30, 0));
        // The late mail gets an empty note but a due date, so the sort can order it without any
        // note text.
        archive.Db.SaveNotes(late.Id, "", new DateTime(2024, 5, 1));

        // The body of every mail is "Text", so the free-text search can only have found the word
        // in the note.
        Assert.Equal(new[] { early.Id }, Ids(archive, new SearchFilter { SearchText = "Rückruf" }));
        // Lower-case "kühn" matches "Kühn", so the notes filter ignores case, including on umlaut
        // words.
        Assert.Equal(new[] { early.Id }, Ids(archive, new SearchFilter { NotesContains = "kühn" }));
        Assert.Equal(new DateTime(2024, 4, 1, 9, 30, 0), archive.Db.GetRecentEmails(10).Single(e => e.Id == early.Id).DueDate);
        // Ascending gives April, then May. Descending gives May, then April. The mail without a
        // due date comes last both ways.
        Assert.Equal(new[] { early.Id, late.Id, undated.Id },
            archive.Db.SearchWithFilter(new SearchFilter { SortByDueDateAscending = true }).Select(e => e.Id));
        Assert.Equal(new[] { late.Id, early.Id, undated.Id },
            archive.Db.SearchWithFilter(new SearchFilter { SortByDueDateAscending = false }).Select(e => e.Id));

        // Clearing the text and due date removes the note from search and sets DueDate back to
        // null.
        archive.Db.SaveNotes(early.Id, "", null);

        Assert.Empty(Ids(archive, new SearchFilter { SearchText = "Rückruf" }));
        Assert.Null(archive.Db.GetRecentEmails(10).Single(e => e.Id == early.Id).DueDate);
    }

    [Fact]
    public void AFreshArchiveCountsZeroAndHasNoDates()
    {
        using var archive = new Archive();
        var stats = archive.Db.GetStats();
        // The Archive has already created its manual account, yet AccountCount is 0 here and 1
        // once mails exist, so it counts only accounts that have stored mails.
        Assert.Equal((0, 0, 0, 0, 0), (stats.TotalEmails, stats.IncomingCount, stats.OutgoingCount, stats.WithAttachments, stats.AccountCount));
        Assert.Null(stats.OldestDate);
        Assert.Null(stats.NewestDate);
    }

    [Fact]
    public void TheEmptySearchShowsTheNewestMailsAndTheStatusBarCountsThem()
    {
        using var archive = new Archive();
        var oldest = Store(archive, "anna@example.org", "bob@example.net", "Eins", "Text", new DateTime(2023, 1, 1));
        var middle = Store(archive, "ich@firma.de", "anna@example.org", "Zwei", "Text", new DateTime(2024, 1, 1),
            folder: "Sent", direction: EmailDirection.Outgoing, attachments: true);
        var newest = Store(archive, "carl@example.com", "bob@example.net", "Drei", "Text", new DateTime(2025, 1, 1));

        Assert.Equal(new[] { newest.Id, middle.Id }, archive.Db.GetRecentEmails(2).Select(e => e.Id));
        // A search of whitespace only returns every mail, newest first.
        Assert.Equal(new[] { newest.Id, middle.Id, oldest.Id }, archive.Db.Search("  ").Select(e => e.Id));
        Assert.Equal(new[] { "INBOX", "Sent" }, archive.Db.GetDistinctFolders());
        var stats = archive.Db.GetStats();
        // Three mails: two incoming, one outgoing with an attachment, all in the manual account.
        Assert.Equal((3, 2, 1, 1, 1), (stats.TotalEmails, stats.IncomingCount, stats.OutgoingCount, stats.WithAttachments, stats.AccountCount));
        // Converting to UTC before comparing keeps the check valid whatever DateTimeKind the
        // returned date carries.
        Assert.Equal(new DateTime(2023, 1, 1), stats.OldestDate!.Value.ToUniversalTime());
        Assert.Equal(new DateTime(2025, 1, 1), stats.NewestDate!.Value.ToUniversalTime());
    }

    [Fact]
    public void TheThreadIsFoundByReferencesInReplyToAndSubjectOldestFirst()
    {
        using var archive = new Archive();
        // The start mail has id a1@x. The answer links to it through In-Reply-To, and the
        // follow-up through References. The forward has no links, only the same subject behind a
        // "WG:" prefix. The invoice shares nothing with the others.
        var start = Store(archive, "anna@example.org", "ich@firma.de", "Dachsanierung", "Frage", new DateTime(2024, 1, 1), messageId: "a1@x");
        var answer = Store(archive, "ich@firma.de", "anna@example.org", "AW: Dachsanierung", "Antwort", new DateTime(2024, 1, 2),
            messageId: "b1@x", inReplyTo: "a1@x");
        var forward = Store(archive, "ich@firma.de", "carl@example.com", "WG: Dachsanierung", "Zur Info", new DateTime(2024, 1, 3));
        var followUp = Store(archive, "anna@example.org", "ich@firma.de", "Noch etwas", "Frage", new DateTime(2024, 1, 4),
            messageId: "c1@x", references: "a1@x");
        Store(archive, "carl@example.com", "ich@firma.de", "Rechnung", "Betrag", new DateTime(2024, 1, 5));

        // From the start mail, all four related mails are found, oldest first.
        Assert.Equal(new[] { start.Id, answer.Id, forward.Id, followUp.Id }, archive.Db.GetThread(start).Select(e => e.Id));
        // From the follow-up, the forward is left out, because its subject differs from "Noch
        // etwas" and it carries no id links.
        Assert.Equal(new[] { start.Id, answer.Id, followUp.Id }, archive.Db.GetThread(followUp).Select(e => e.Id));
    }
}
