/*
 * Runs ImapSyncService against the shared dovecot server: the connection test, a first and a
 * repeated sync, what a sync passes over, a retry after a failed store, and deletion on the
 * server. Every test builds its own archive and service, while the server and its mailboxes live
 * for the whole imap collection. Accounts are saved through SaveAccount, which points them at the
 * server without TLS.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

[Collection("imap")]
public class ImapSyncTests : IAsyncLifetime
{
    private readonly DovecotServer _server;

    public ImapSyncTests(DovecotServer server) => _server = server;

    /// <summary>
    /// xUnit creates a new instance per test, so the mailboxes are emptied before each test.
    /// </summary>
    public Task InitializeAsync() => _server.ClearAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>Saves an account as AccountSettingsWindow does: encrypted password, InsertAccount.</summary>
    private Account SaveAccount(Archive archive, string address, string folders = "INBOX;Sent", bool active = true,
        string? credential = null)
    {
        // A given credential replaces the encrypted password, letting a test store one that cannot
        // be decrypted.
        var account = new Account
        {
            EmailAddress = address,
            DisplayName = "Archiv",
            ImapUsername = DovecotServer.User,
            ImapServer = DovecotServer.Host,
            ImapPort = _server.Port,
            UseSsl = false,
            AuthType = AuthType.Password,
            EncryptedCredential = credential ?? CredentialService.Encrypt(DovecotServer.Password),
            FoldersToSync = folders,
            IsActive = active,
        };
        // The database Id is set on the object so tests can match it against rows and sync state.
        account.Id = archive.Db.InsertAccount(account);
        return account;
    }

    [Fact]
    public async Task ConnectionTestListsTheFoldersAndTheSentFolder()
    {
        using var archive = new Archive();
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);

        var result = await sync.TestConnectionAsync(DovecotServer.Host, _server.Port, false,
            DovecotServer.User, DovecotServer.Password, AuthType.Password);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("INBOX", result.Folders[0].FullName);
        Assert.Contains(result.Folders, f => f.FullName == "Sent");
        Assert.Equal("Sent", result.DetectedSentFolder);
    }

    [Fact]
    public async Task ConnectionTestTellsAWrongPasswordFromAClosedPortAndAServerWithoutTls()
    {
        using var archive = new Archive();
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);
        // The fake server greets with capabilities offering no STARTTLS, then waits for one line;
        // if the client hangs up without writing, ReadLineAsync gives null.
        var plainServer = new TcpListener(IPAddress.Loopback, 0);
        plainServer.Start();
        var plainServerHeard = Task.Run(async () =>
        {
            using var peer = await plainServer.AcceptTcpClientAsync();
            using var stream = peer.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("* OK [CAPABILITY IMAP4rev1 AUTH=PLAIN] bereit\r\n"));
            return await new StreamReader(stream).ReadLineAsync();
        });

        var wrongPassword = await sync.TestConnectionAsync(DovecotServer.Host, _server.Port, false,
            DovecotServer.User, "falsch", AuthType.Password);
        // A port from FreePort has no listener, so the connection is refused.
        var closedPort = await sync.TestConnectionAsync(DovecotServer.Host, DovecotServer.FreePort(), false,
            DovecotServer.User, DovecotServer.Password, AuthType.Password);
        var withoutTls = await sync.TestConnectionAsync(DovecotServer.Host, ((IPEndPoint)plainServer.LocalEndpoint).Port, false,
            DovecotServer.User, DovecotServer.Password, AuthType.Password);
        plainServer.Stop();

        Assert.False(wrongPassword.Success);
        // A wrong password still reaches the server, so ConnectOk is true while AuthOk is false
        // and a message is given.
        Assert.True(wrongPassword.ConnectOk);
        Assert.False(wrongPassword.AuthOk);
        Assert.False(string.IsNullOrEmpty(wrongPassword.ErrorMessage));
        Assert.False(closedPort.ConnectOk);
        Assert.False(closedPort.AuthOk);
        // Without STARTTLS nothing is sent, so the password never travels in clear text.
        Assert.False(withoutTls.ConnectOk);
        Assert.Null(await plainServerHeard);
    }

    [Fact]
    public async Task SyncStoresEveryMailOnceAndLaterOnlyTheNewOnes()
    {
        using var archive = new Archive();
        var account = SaveAccount(archive, DovecotServer.User);
        // Two mails go to INBOX, the first with an attachment, and one from the account address to
        // Sent; the last UIDs are kept to check the saved sync state.
        await _server.AppendAsync("INBOX", Mail.Create("kunde@example.com", DovecotServer.User, "Anfrage Dach", "Bitte um ein Angebot.")
            .WithAttachments(("plan.txt", Encoding.UTF8.GetBytes("Grundriss"))));
        var lastInboxUid = await _server.AppendAsync("INBOX", Mail.Create("lieferant@example.com", DovecotServer.User, "Lieferung", "Termin am Montag."));
        var lastSentUid = await _server.AppendAsync("Sent", Mail.Create(DovecotServer.User, "kunde@example.com", "Angebot Dach", "Anbei das Angebot."));
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);

        await sync.SyncAllAsync();

        var mails = archive.Db.GetRecentEmails(100);
        Assert.Equal(3, mails.Count);
        Assert.Equal(EmailDirection.Outgoing, Assert.Single(mails, m => m.Folder == "Sent").Direction);
        Assert.All(mails.Where(m => m.Folder == "INBOX"), m => Assert.Equal(EmailDirection.Incoming, m.Direction));
        // Each stored file is parsed again and given the row's Id, so its generated name must
        // equal the name the sync stored it under.
        Assert.All(mails, m =>
        {
            var stored = archive.Parser.ParseEmlFile(Path.Combine(archive.Storage, m.EmlFileName), account.Id, account.EmailAddress);
            stored.Id = m.Id;
            Assert.Equal(stored.GenerateFileNameWithId(), m.EmlFileName);
        });
        var withAttachment = Assert.Single(mails, m => m.HasAttachments);
        Assert.Equal("plan.txt", Assert.Single(archive.Db.GetAttachmentsByEmailId(withAttachment.Id)).FileName);
        // LastSyncState is JSON mapping each folder to the UID of the last message taken from it,
        // as a string.
        var state = JsonSerializer.Deserialize<Dictionary<string, string>>(
            archive.Db.GetAccounts().Single(a => a.Id == account.Id).LastSyncState)!;
        Assert.Equal(lastInboxUid.ToString(), state["INBOX"]);
        Assert.Equal(lastSentUid.ToString(), state["Sent"]);

        // The second sync must fetch only the mail appended since, giving four rows and four .eml
        // files, and report one new message for INBOX and none for Sent.
        await _server.AppendAsync("INBOX", Mail.Create("kunde@example.com", DovecotServer.User, "Nachtrag", "Noch eine Frage."));
        var progress = new List<string>();
        sync.SyncProgress += (_, e) => progress.Add(e.Message);
        await sync.SyncAllAsync();

        Assert.Equal(4, archive.Db.GetEmailCount());
        Assert.Equal(4, Directory.GetFiles(archive.Storage, "*.eml").Length);
        Assert.Contains("INBOX: 1 neue Nachrichten", progress);
        Assert.Contains("Sent: Keine neuen Nachrichten", progress);
    }

    [Fact]
    public async Task SyncPassesOverInactiveAccountsMissingFoldersAndUnreadableCredentials()
    {
        using var archive = new Archive();
        // The active account also lists a folder the server lacks, the second is inactive, and the
        // third gets 48 random bytes as credential, which cannot be decrypted.
        var active = SaveAccount(archive, DovecotServer.User, folders: "INBOX;Archiv2019");
        var inactive = SaveAccount(archive, "alt@example.org", active: false);
        SaveAccount(archive, "kaputt@example.org", credential: Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)));
        await _server.AppendAsync("INBOX", Mail.Create("kunde@example.com", DovecotServer.User, "Anfrage", "Text"));
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);
        var errors = new List<SyncErrorEventArgs>();
        sync.SyncError += (_, e) => errors.Add(e);

        await sync.SyncAllAsync();

        // Only the INBOX mail is stored; the missing folder raises no SyncError, the inactive
        // account gets no LastSyncAt, and the broken credential gives one error for its account.
        Assert.Equal("INBOX", Assert.Single(archive.Db.GetRecentEmails(10)).Folder);
        var accounts = archive.Db.GetAccounts();
        Assert.NotNull(accounts.Single(a => a.Id == active.Id).LastSyncAt);
        Assert.Null(accounts.Single(a => a.Id == inactive.Id).LastSyncAt);
        Assert.Equal("kaputt@example.org", Assert.Single(errors).AccountEmail);
    }

    [Fact]
    public async Task AMessageThatCouldNotBeStoredIsStoredByTheNextSync()
    {
        using var archive = new Archive();
        var account = SaveAccount(archive, DovecotServer.User, folders: "INBOX");
        var message = Mail.Create("kunde@example.com", DovecotServer.User, "Anfrage", "Text");
        await _server.AppendAsync("INBOX", message);
        // A folder stands where the .eml of the first mail (Id 1) would go.
        var first = archive.Parser.ParseMimeMessage(message, account.Id, account.EmailAddress);
        // The test takes Id 1 for the first row, so this is the name the sync would write to.
        first.Id = 1;
        var blocker = Directory.CreateDirectory(Path.Combine(archive.Storage, first.GenerateFileNameWithId()));
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);

        // While the folder blocks the file, no row is stored; the second sync still picks the
        // message up, so the failed store did not move the saved UID past it.
        await sync.SyncAllAsync();
        Assert.Equal(0, archive.Db.GetEmailCount());
        blocker.Delete();
        await sync.SyncAllAsync();

        var stored = Assert.Single(archive.Db.GetRecentEmails(10));
        Assert.True(File.Exists(Path.Combine(archive.Storage, stored.EmlFileName)));
    }

    [Fact]
    public async Task DeleteFromServerRemovesTheMessageFromTheFolderItIsIn()
    {
        using var archive = new Archive();
        var account = SaveAccount(archive, DovecotServer.User);
        var sent = Mail.Create(DovecotServer.User, "kunde@example.com", "Angebot", "Anbei.");
        await _server.AppendAsync("Sent", sent);
        await _server.AppendAsync("INBOX", Mail.Create("kunde@example.com", DovecotServer.User, "Danke", "Erhalten."));
        var sync = new ImapSyncService(archive.Db, archive.Parser, archive.Storage);

        // The message is found by Message-ID in Sent though no folder is named; INBOX keeps its
        // mail.
        Assert.True(await sync.DeleteFromServerAsync(account, sent.MessageId));

        Assert.Empty(await _server.MessageIdsAsync("Sent"));
        Assert.Single(await _server.MessageIdsAsync("INBOX"));
        // Naming INBOX, which never held the message, after it is gone gives false.
        Assert.False(await sync.DeleteFromServerAsync(account, sent.MessageId, "INBOX"));
    }
}
