/*
 * Tests DatabaseService through an Archive fixture: deleting mails, storing and deleting accounts,
 * provider presets and upgrading an older archive. Deleting a mail must remove its attachment rows
 * and its search index entry and return its EML file name. Deleting an account must take its mails
 * with it. The upgrade test builds the old tables with raw SQL and opens the file twice, so it
 * checks both the first upgrade and a later start over an already upgraded file.
 */
using Microsoft.Data.Sqlite;
using MyMailFinder.Data;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

/// <summary>Deleting mails, accounts as the account windows use them, and the database upgrade.</summary>
public class ArchiveTests
{
    /// <summary>
    /// Three mails are imported so that both the single delete and the batch delete are checked;
    /// the batch assert expects the names in the order of the ids given.
    /// </summary>
    [Fact]
    public void DeleteRemovesTheRowsAndAttachmentsAndReturnsTheEmlNames()
    {
        using var archive = new Archive();
        var first = archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Pläne", "Grundrisszeichnung")
            .WithAttachments(("plan.pdf", new byte[10]), ("schnitt.pdf", new byte[10])));
        var second = archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Zwei", "Text"));
        var third = archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Drei", "Text"));
        // Notes and a file name stored again, as a re-sync does, leave the attachment names in the index.
        archive.Db.SaveNotes(first.Id, "Rückfrage", null);
        archive.Db.UpdateEmlFileName(first.Id, first.EmlFileName, first.FileSize);
        // Before the delete, "plan" matches the first mail through its attachment name plan.pdf,
        // so the empty search after it shows that the index entry is gone.
        Assert.Equal(first.Id, Assert.Single(archive.Db.Search("plan")).Id);

        Assert.Equal(first.EmlFileName, archive.Db.DeleteEmail(first.Id));
        Assert.Empty(archive.Db.GetAttachmentsByEmailId(first.Id));
        Assert.Empty(archive.Db.Search("Grundrisszeichnung"));
        Assert.Empty(archive.Db.Search("plan"));
        Assert.Equal(new[] { second.EmlFileName, third.EmlFileName }, archive.Db.DeleteEmails(new[] { second.Id, third.Id }));
        // A count of zero confirms that the batch removed the last two rows.
        Assert.Equal(0, archive.Db.GetEmailCount());
    }

    [Fact]
    public void AccountsAreInsertedUpdatedListedAndDeletedWithTheirMails()
    {
        using var archive = new Archive();
        var id = archive.Db.InsertAccount(new Account
        {
            EmailAddress = "anna@web.de",
            DisplayName = "Anna",
            ImapServer = "imap.web.de",
            AccountColor = "#43A047",
            EncryptedCredential = CredentialService.Encrypt("geheim"),
        });
        // A mail tied to the account lets the final count show that DeleteAccount also removes the
        // account's mails.
        SearchTests.Store(archive, "kunde@example.com", "anna@web.de", "Anfrage", "Text", new DateTime(2024, 3, 5), accountId: id);
        var stored = archive.Db.GetAccounts().Single(a => a.Id == id);
        // The port 993, UseSsl true and the folders INBOX;Sent were not set on insert, so they are
        // defaults that come back on reading.
        Assert.Equal(("Anna", "imap.web.de", 993, true, "#43A047", "INBOX;Sent"),
            (stored.DisplayName, stored.ImapServer, stored.ImapPort, stored.UseSsl, stored.AccountColor, stored.FoldersToSync));
        Assert.Equal("geheim", CredentialService.Decrypt(stored.EncryptedCredential));

        stored.DisplayName = "Anna Berg";
        stored.ImapPort = 143;
        stored.UseSsl = false;
        stored.IsActive = false;
        archive.Db.UpdateAccount(stored);
        var updated = archive.Db.GetAccounts().Single(a => a.Id == id);
        // All four changed fields are read back, so UpdateAccount must write the flags IsActive
        // and UseSsl as well as the name and the port.
        Assert.Equal(("Anna Berg", 143, false, false), (updated.DisplayName, updated.ImapPort, updated.UseSsl, updated.IsActive));

        archive.Db.DeleteAccount(id);
        Assert.DoesNotContain(archive.Db.GetAccounts(), a => a.Id == id);
        Assert.Equal(0, archive.Db.GetEmailCount());
    }

    [Theory]
    [InlineData("anna@web.de", "imap.web.de", 993)]
    [InlineData("Anna@ICloud.com", "imap.mail.me.com", 993)]
    [InlineData("anna@firma-unbekannt.de", null, 0)]
    public void ProviderPresetsComeFromTheAddress(string address, string? server, int port)
    {
        var preset = Account.DetectProvider(address);

        Assert.Equal(server, preset?.Server);
        Assert.Equal(port, preset?.Port ?? 0);
    }

    [Fact]
    public void AnOlderArchiveGainsTheNewColumnsIsSearchableAndLosesItsDuplicates()
    {
        using var dir = new TempDir();
        var path = dir.File("alt.db");
        // Pooling=false makes disposing the connection really close the file before
        // DatabaseService opens it.
        using (var old = new SqliteConnection($"Data Source={path};Pooling=false"))
        {
            old.Open();
            using var create = old.CreateCommand();
            // The Emails table has no notes column, so SaveNotes after Initialize works only if
            // the upgrade adds one. No triggers fill EmailsFts, so the rows inserted below are
            // only searchable if the upgrade rebuilds the index.
            create.CommandText = """
                CREATE TABLE Accounts (Id INTEGER PRIMARY KEY AUTOINCREMENT, EmailAddress TEXT NOT NULL, DisplayName TEXT NOT NULL DEFAULT '',
                    ImapServer TEXT NOT NULL, ImapPort INTEGER NOT NULL DEFAULT 993, UseSsl INTEGER NOT NULL DEFAULT 1,
                    AuthType INTEGER NOT NULL DEFAULT 0, EncryptedCredential TEXT NOT NULL DEFAULT '', OAuthClientId TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1, FoldersToSync TEXT NOT NULL DEFAULT 'INBOX;Sent',
                    LastSyncState TEXT NOT NULL DEFAULT '{}', CreatedAt TEXT NOT NULL DEFAULT (datetime('now')), LastSyncAt TEXT,
                    UNIQUE(EmailAddress));
                CREATE TABLE Emails (Id INTEGER PRIMARY KEY AUTOINCREMENT, AccountId INTEGER NOT NULL, MessageId TEXT NOT NULL,
                    Folder TEXT NOT NULL DEFAULT 'INBOX', SenderAddress TEXT NOT NULL DEFAULT '', SenderName TEXT NOT NULL DEFAULT '',
                    ToAddresses TEXT NOT NULL DEFAULT '', ToNames TEXT NOT NULL DEFAULT '', CcAddresses TEXT NOT NULL DEFAULT '',
                    CcNames TEXT NOT NULL DEFAULT '', Subject TEXT NOT NULL DEFAULT '', BodyText TEXT NOT NULL DEFAULT '',
                    BodyHtml TEXT NOT NULL DEFAULT '', SentDate TEXT, ReceivedDate TEXT, HasAttachments INTEGER NOT NULL DEFAULT 0,
                    IsRead INTEGER NOT NULL DEFAULT 0, Direction INTEGER NOT NULL DEFAULT 0, EmlFileName TEXT NOT NULL DEFAULT '',
                    FileSize INTEGER NOT NULL DEFAULT 0, ImportedAt TEXT NOT NULL DEFAULT (datetime('now')),
                    FOREIGN KEY (AccountId) REFERENCES Accounts(Id), UNIQUE(AccountId, MessageId));
                CREATE TABLE Attachments (Id INTEGER PRIMARY KEY AUTOINCREMENT, EmailId INTEGER NOT NULL, FileName TEXT NOT NULL DEFAULT '',
                    ContentType TEXT NOT NULL DEFAULT '', Size INTEGER NOT NULL DEFAULT 0, ExtractedText TEXT, FilePath TEXT,
                    ImportedAt TEXT NOT NULL DEFAULT (datetime('now')));
                CREATE VIRTUAL TABLE EmailsFts USING fts5(Subject, BodyText, SenderName, SenderAddress, ToAddresses, AttachmentNames,
                    content='Emails', content_rowid='Id');
                """;
            create.ExecuteNonQuery();
            // Two accounts let the same Message-ID appear twice without breaking UNIQUE(AccountId,
            // MessageId).
            foreach (var address in new[] { "eins@example.org", "zwei@example.org" })
            {
                using var account = old.CreateCommand();
                account.CommandText = "INSERT INTO Accounts (EmailAddress, ImapServer) VALUES (@Address, 'localhost');";
                account.Parameters.AddWithValue("@Address", address);
                account.ExecuteNonQuery();
            }
            // Same Message-ID in and out, and twice the same sender and subject within one minute.
            foreach (var (accountId, messageId, direction, subject, sent) in new[]
            {
                (1, "x@example.org", 0, "Heizungsangebot", "2020-05-01T10:00:00.0000000Z"),
                (2, "x@example.org", 1, "Heizungsangebot", "2020-05-01T10:00:00.0000000Z"),
                (1, "y@example.org", 0, "Hallo", "2020-05-02T10:00:10.0000000Z"),
                (1, "z@example.org", 0, "Hallo", "2020-05-02T10:00:50.0000000Z"),
            })
            {
                using var insert = old.CreateCommand();
                insert.CommandText = """
                    INSERT INTO Emails (AccountId, MessageId, Direction, SenderAddress, Subject, BodyText, SentDate)
                    VALUES (@Account, @MessageId, @Direction, 'anna@example.org', @Subject, @Subject, @Sent);
                    """;
                insert.Parameters.AddWithValue("@Account", accountId);
                insert.Parameters.AddWithValue("@MessageId", messageId);
                insert.Parameters.AddWithValue("@Direction", direction);
                insert.Parameters.AddWithValue("@Subject", subject);
                insert.Parameters.AddWithValue("@Sent", sent);
                insert.ExecuteNonQuery();
            }
        }

        using (var firstStart = new DatabaseService(path))
        {
            firstStart.Initialize();
            // Both Heizungsangebot copies are still found during the first start; the duplicate
            // check follows only after the next start.
            Assert.Equal(2, firstStart.Search("Heizungsangebot").Count);
            // Id 3 is the first of the two Hallo mails.
            firstStart.SaveNotes(3, "Notiz nach dem Upgrade", new DateTime(2024, 1, 2));
            Assert.Equal(3, Assert.Single(firstStart.SearchWithFilter(new SearchFilter { NotesContains = "Upgrade" })).Id);
        }

        using var nextStart = new DatabaseService(path);
        nextStart.Initialize();
        // The expected survivors are these. Of ids 1 and 2, which share a Message-ID, id 2 stays.
        // Of the Hallo pair 3 and 4, sent 40 seconds apart, id 3 stays; it is the earlier one and
        // the one that holds the note.
        Assert.Equal(new long[] { 2, 3 }, nextStart.GetRecentEmails(10).Select(e => e.Id).Order());
        // The remaining copy must be the outgoing one, inserted with Direction 1.
        Assert.Equal(EmailDirection.Outgoing, Assert.Single(nextStart.Search("Heizungsangebot")).Direction);
    }
}
