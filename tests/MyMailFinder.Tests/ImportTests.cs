/*
 * Tests the importer that brings .eml files into the archive: a single file, duplicates and
 * failures, a folder tree, and rebuilding the index from stored files. Each test uses its own
 * archive, whose Dir gives source paths outside the storage folder. Results are checked through
 * the database, the stored copies and the reported counts and progress.
 */
using System.Text;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

public class ImportTests
{
    [Fact]
    public void ImportedMailIsFoundByAWordOfItsBody()
    {
        using var archive = new Archive();
        var email = archive.Import(Mail.Create("anna@example.org", "bob@example.org", "Angebot", "Das Angebot für die Dachsanierung liegt bei."));

        // The body word is found through SearchWithFilter, so import must index the body text.
        var hits = archive.Db.SearchWithFilter(new SearchFilter { SearchText = "Dachsanierung" });

        Assert.Equal(email.Id, Assert.Single(hits).Id);
    }

    [Fact]
    public void ImportStoresACopyUnderItsIdNameAndRecordsTheAttachments()
    {
        using var archive = new Archive();
        var source = archive.Dir.File("quelle.eml");
        Mail.Create("anna@example.org", "bob@example.org", "Pläne", "Anbei die Pläne.")
            .WithAttachments(("grundriss.pdf", new byte[300]), ("notiz.txt", Encoding.UTF8.GetBytes("Keller")))
            .WriteTo(source);

        var email = archive.Importer.ImportEmlFile(source, archive.ManualAccountId, "manual@import")!;

        // The copy is named after the row's Id, matches the source byte for byte, and FileSize is
        // its length.
        Assert.Equal(email.GenerateFileNameWithId(), email.EmlFileName);
        var stored = Path.Combine(archive.Storage, email.EmlFileName);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(stored));
        Assert.Equal(new FileInfo(stored).Length, archive.Db.GetRecentEmails(1).Single().FileSize);
        var attachments = archive.Db.GetAttachmentsByEmailId(email.Id);
        // Attachments are recorded in message order with their decoded size, 300 for the 300-byte
        // PDF; the text attachment is pending with the stored .eml as its path.
        Assert.Equal(new[] { "grundriss.pdf", "notiz.txt" }, attachments.Select(a => a.FileName));
        Assert.Equal(300, attachments[0].Size);
        Assert.Equal(stored, Assert.Single(archive.Db.GetPendingAttachments(), a => a.FileName == "notiz.txt").FilePath);
    }

    [Fact]
    public void ImportGivesNullForADuplicateAndAnUnreadableFileAndLeavesNoRowWhenTheCopyFails()
    {
        using var archive = new Archive();
        var source = archive.Dir.File("quelle.eml");
        Mail.Create("anna@example.org", "bob@example.org", "Einmal", "Text").WriteTo(source);
        archive.Importer.ImportEmlFile(source, archive.ManualAccountId, "manual@import");

        // Importing the same file again gives null, as does a path that does not exist, and
        // neither adds a row.
        Assert.Null(archive.Importer.ImportEmlFile(source, archive.ManualAccountId, "manual@import"));
        Assert.Null(archive.Importer.ImportEmlFile(archive.Dir.File("fehlt.eml"), archive.ManualAccountId, "manual@import"));
        Assert.Equal(1, archive.Db.GetEmailCount());

        // A folder stands where the copy of the next mail (Id 2) would go.
        var blocked = archive.Dir.File("blockiert.eml");
        Mail.Create("anna@example.org", "bob@example.org", "Zweimal", "Text").WriteTo(blocked);
        var next = archive.Parser.ParseEmlFile(blocked, archive.ManualAccountId, "manual@import");
        next.Id = 2;
        // The test takes 2 as the next Id; a folder with that name makes the copy throw, and no
        // row may remain.
        Directory.CreateDirectory(Path.Combine(archive.Storage, next.GenerateFileNameWithId()));
        Assert.ThrowsAny<Exception>(() => archive.Importer.ImportEmlFile(blocked, archive.ManualAccountId, "manual@import"));
        Assert.Equal(1, archive.Db.GetEmailCount());
        // The folder still stands, so the retry succeeding means it is stored under another name
        // than the failed attempt.
        Assert.NotNull(archive.Importer.ImportEmlFile(blocked, archive.ManualAccountId, "manual@import"));
    }

    /// <summary>
    /// Records each report at once on the calling thread, unlike Progress&lt;T&gt;, which posts it
    /// onward, so the list is complete and ordered when the import returns.
    /// </summary>
    private sealed class ProgressLog : IProgress<ImportProgress>
    {
        public List<ImportProgress> Reports { get; } = new();
        public void Report(ImportProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task FolderImportFindsEmlFilesInSubfoldersAndCountsImportedAndSkipped()
    {
        using var archive = new Archive();
        var folder = Directory.CreateDirectory(archive.Dir.File("Export"));
        var deeper = folder.CreateSubdirectory("2023").CreateSubdirectory("Q4");
        // The first mail has a fixed Message-ID and is written twice, once two folders deeper, so
        // one copy counts as skipped; the .txt file is not counted.
        var first = Mail.Create("anna@example.org", "bob@example.org", "Eins", "Text", messageId: "eins@example.org");
        first.WriteTo(Path.Combine(folder.FullName, "a.eml"));
        Mail.Create("carl@example.org", "bob@example.org", "Zwei", "Text").WriteTo(Path.Combine(deeper.FullName, "b.eml"));
        first.WriteTo(Path.Combine(deeper.FullName, "c.eml"));
        File.WriteAllText(Path.Combine(folder.FullName, "liesmich.txt"), "keine Mail");
        var progress = new ProgressLog();

        var result = await archive.Importer.ImportDirectoryAsync(folder.FullName, archive.ManualAccountId, "manual@import", progress);

        Assert.Equal((3, 2, 1), (result.TotalFiles, result.ImportedCount, result.SkippedCount));
        // One report per file, numbered 1 to 3, the last carrying the same totals as the result.
        Assert.Equal(new[] { 1, 2, 3 }, progress.Reports.Select(p => p.Current));
        Assert.Equal((3, 2, 1), (progress.Reports[^1].Total, progress.Reports[^1].ImportedCount, progress.Reports[^1].SkippedCount));
        Assert.Equal(2, archive.Db.GetEmailCount());
    }

    [Fact]
    public async Task RebuildReindexesTheStoredFilesTakesTheirDirectionAndRenamesThem()
    {
        using var archive = new Archive();
        Directory.CreateDirectory(archive.Storage);
        const string received = "Received: from a by b; Tue, 05 Mar 2024 10:00:05 +0000\r\nReceived: from c by a; Tue, 05 Mar 2024 10:00:01 +0000\r\n";
        void Store(string name, string headers, string subject) => File.WriteAllText(Path.Combine(archive.Storage, name),
            $"{headers}From: anna@example.org\r\nTo: bob@example.org\r\nSubject: {subject}\r\nDate: Tue, 05 Mar 2024 10:00:00 +0000\r\nMessage-ID: <{subject}@example.org>\r\n\r\nKostenvoranschlag {subject}\r\n");
        // The first file is already named as incoming, the second has Received headers and the
        // third neither; the first two must come out incoming and the third outgoing.
        Store("2024-03-05-100000 - von anna@example.org - Eins.eml", "", "Eins");
        Store("alt-1.eml", received, "Zwei");
        Store("alt-2.eml", "", "Drei");

        var result = await archive.Importer.RebuildFromStorageAsync(archive.ManualAccountId, "rebuild@local");

        Assert.Equal(3, result.ImportedCount);
        var mails = archive.Db.SearchWithFilter(new SearchFilter { SearchText = "Kostenvoranschlag" });
        Assert.Equal(EmailDirection.Incoming, mails.Single(m => m.Subject == "Eins").Direction);
        Assert.Equal(EmailDirection.Incoming, mails.Single(m => m.Subject == "Zwei").Direction);
        Assert.Equal(EmailDirection.Outgoing, mails.Single(m => m.Subject == "Drei").Direction);
        // Afterwards storage holds exactly the files the rows name, each with its Id padded to
        // eight digits, so the old names are gone.
        Assert.Equal(mails.Select(m => m.EmlFileName).Order(),
            Directory.GetFiles(archive.Storage).Select(Path.GetFileName).Order());
        Assert.All(mails, m => Assert.Contains($"_ID-{m.Id:D8} - ", m.EmlFileName));
    }
}
