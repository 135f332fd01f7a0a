/*
 * Prepares a temporary root with a passwd file, a new key and certificate and a config filled in
 * from a template, starts dovecot and waits until its port accepts connections. Each helper opens
 * its own authenticated client and disconnects at the end, so tests share only the server and its
 * mailboxes. Dispose stops the server, removes the certificate from the trust store and deletes
 * the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace MyMailFinder.Tests;

/// <summary>
/// A real IMAP server for the tests: Debian's dovecot, started with tests' own config on a free port
/// of 127.0.0.1, one user, maildir in a temporary folder owned by an unprivileged mail user. It offers
/// STARTTLS with a certificate for 127.0.0.1 that the test run trusts while the server runs.
/// </summary>
public sealed class DovecotServer : IDisposable
{
    public const string User = "archiv@example.org";
    public const string Password = "geheim-123";
    public const string Host = "127.0.0.1";

    private readonly TempDir _dir = new();
    private readonly string _config;
    private readonly Process _process;
    private readonly X509Certificate2 _certificate;

    public int Port { get; } = FreePort();

    public DovecotServer()
    {
        var root = _dir.Path;
        var mail = Path.Combine(root, "mail");
        Directory.CreateDirectory(mail);
        // Owner rwx and everyone else r-x on the root, rwx for all on the mail folder, so the
        // unprivileged mail user can create its maildir there.
        File.SetUnixFileMode(root, (UnixFileMode)0b111_101_101);
        File.SetUnixFileMode(mail, (UnixFileMode)0b111_111_111);
        // dovecot refuses uid 0 for mail, so the mailbox belongs to nobody.
        File.WriteAllText(Path.Combine(root, "passwd"), $"{User}:{{PLAIN}}{Password}:65534:65534::{mail}/{User}::\n");
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // Valid from a day ago to a day ahead, with the loopback address as an IP subject
            // alternative name so host name checks pass.
            _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllText(Path.Combine(root, "cert.pem"), _certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(root, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        }
        // Adding it to the current user's root store makes the run trust it; Dispose removes the
        // same certificate.
        using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            trusted.Open(OpenFlags.ReadWrite);
            trusted.Add(_certificate);
        }
        _config = Path.Combine(root, "dovecot.conf");
        // The template next to the test binaries has {ROOT} and {PORT} placeholders, filled with
        // this run's folder and port.
        File.WriteAllText(_config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dovecot.conf"))
            .Replace("{ROOT}", root).Replace("{PORT}", Port.ToString()));

        // -F keeps dovecot in the foreground, so the started process is the server itself and can
        // be waited on or killed.
        _process = Process.Start(new ProcessStartInfo("dovecot", $"-F -c {_config}") { UseShellExecute = false })!;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var probe = new TcpClient(Host, Port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, read back before the listener
        // closes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task<ImapClient> ConnectAsync()
    {
        var client = new ImapClient();
        // No TLS is requested; the client authenticates straight away as the one user.
        await client.ConnectAsync(Host, Port, SecureSocketOptions.None);
        await client.AuthenticateAsync(User, Password);
        return client;
    }

    /// <summary>Puts a message into a mailbox by IMAP APPEND and returns its UID.</summary>
    public async Task<uint> AppendAsync(string folder, MimeMessage message)
    {
        using var client = await ConnectAsync();
        var uid = await client.GetFolder(folder).AppendAsync(message);
        await client.DisconnectAsync(true);
        return uid!.Value.Id;
    }

    /// <summary>Message-IDs of the messages in a mailbox.</summary>
    public async Task<List<string>> MessageIdsAsync(string folder)
    {
        using var client = await ConnectAsync();
        var mailbox = client.GetFolder(folder);
        await mailbox.OpenAsync(FolderAccess.ReadOnly);
        var ids = new List<string>();
        // Indices 0 to -1 fetch every message; only the envelope is requested, as it carries the
        // Message-ID.
        foreach (var summary in await mailbox.FetchAsync(0, -1, MessageSummaryItems.Envelope))
            ids.Add(summary.Envelope.MessageId);
        await client.DisconnectAsync(true);
        return ids;
    }

    /// <summary>Empties INBOX and Sent, so that each test starts with empty mailboxes.</summary>
    public async Task ClearAsync()
    {
        using var client = await ConnectAsync();
        foreach (var name in new[] { "INBOX", "Sent" })
        {
            var mailbox = client.GetFolder(name);
            await mailbox.OpenAsync(FolderAccess.ReadWrite);
            var all = await mailbox.SearchAsync(SearchQuery.All);
            // Empty mailboxes are skipped; otherwise all messages are flagged Deleted silently and
            // then expunged.
            if (all.Count > 0)
            {
                await mailbox.AddFlagsAsync(all, MessageFlags.Deleted, true);
                await mailbox.ExpungeAsync();
            }
        }
        await client.DisconnectAsync(true);
    }

    public void Dispose()
    {
        try
        {
            // Stops through dovecot's own stop command with the same config, waiting up to 10
            // seconds for it and for the server; errors are swallowed so the kill, certificate
            // removal and folder deletion still run.
            Process.Start(new ProcessStartInfo("dovecot", $"-c {_config} stop") { UseShellExecute = false })!.WaitForExit(10000);
            _process.WaitForExit(10000);
        }
        catch { }
        if (!_process.HasExited)
            _process.Kill(true);
        using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            trusted.Open(OpenFlags.ReadWrite);
            trusted.Remove(_certificate);
        }
        _dir.Dispose();
    }
}

/// <summary>
/// xUnit builds one DovecotServer for all classes in the imap collection, disposes it after the
/// last, and runs that collection's tests one at a time.
/// </summary>
[CollectionDefinition("imap")]
public class ImapCollection : ICollectionFixture<DovecotServer>
{
}
