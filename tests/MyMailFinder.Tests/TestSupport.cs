using System.Runtime.CompilerServices;
using MimeKit;
using MyMailFinder.Data;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the user's local application data (the program's data folder, the licence cache and
    /// the credential key) at a folder of the test run, before any test touches it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("mmf-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch { }
        };
    }
}

/// <summary>A temporary folder, deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("mmf-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>
/// An archive as the program builds it at start: database, parser, importer on a storage folder,
/// and the "manual@import" account MainWindow creates before an import.
/// </summary>
public sealed class Archive : IDisposable
{
    public TempDir Dir { get; } = new();
    public DatabaseService Db { get; }
    public EmlParserService Parser { get; } = new();
    public EmailImportService Importer { get; }
    public string Storage => Dir.File("EML");
    public string DatabasePath { get; }
    public long ManualAccountId { get; }

    public Archive()
    {
        DatabasePath = Dir.File("mail.db");
        Db = new DatabaseService(DatabasePath);
        Db.Initialize();
        Importer = new EmailImportService(Db, Parser, Storage);
        ManualAccountId = Db.InsertAccount(new Account
        {
            EmailAddress = "manual@import",
            DisplayName = "Manueller Import",
            ImapServer = "localhost",
            IsActive = false
        });
    }

    /// <summary>Writes a message as an .eml file outside the storage folder and imports it.</summary>
    public Email Import(MimeMessage message, string? name = null)
    {
        var path = Dir.File(name ?? $"in-{Guid.NewGuid():N}.eml");
        message.WriteTo(path);
        return Importer.ImportEmlFile(path, ManualAccountId, "manual@import")
               ?? throw new InvalidOperationException("import skipped");
    }

    public void Dispose()
    {
        Db.Dispose();
        Dir.Dispose();
    }
}

public static class Mail
{
    public static MimeMessage Create(string from, string to, string subject, string body,
        DateTimeOffset? date = null, string? messageId = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Date = date ?? new DateTimeOffset(2024, 3, 5, 10, 0, 0, TimeSpan.Zero);
        message.MessageId = messageId ?? MimeKit.Utils.MimeUtils.GenerateMessageId("test.local");
        message.Body = new TextPart("plain") { Text = body };
        return message;
    }

    /// <summary>Adds attachments to the message's text body.</summary>
    public static MimeMessage WithAttachments(this MimeMessage message, params (string Name, byte[] Data)[] files)
    {
        var builder = new BodyBuilder { TextBody = message.TextBody };
        foreach (var (name, data) in files)
            builder.Attachments.Add(name, data);
        message.Body = builder.ToMessageBody();
        return message;
    }
}
