/*
 * Tests the background attachment processor and AttachmentTextExtractor. The processor tests
 * import mails with attachments, start AttachmentProcessorService and poll the database until no
 * attachment is Pending. They then check each file's OcrStatus and whether the extracted text can
 * be searched. The remaining tests call the extractor directly on files in a temporary folder:
 * each supported format, a PDF without text, a damaged file, and which extensions only OCR can
 * read.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using MyMailFinder.Models;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

public class AttachmentTests
{
    /// <summary>
    /// Waits, on a connection of its own, until no attachment is Pending, and gives each file's status.
    /// </summary>
    private static async Task<Dictionary<string, string>> WaitForProcessorAsync(Archive archive)
    {
        // 300 attempts 100 ms apart give the processor about 30 seconds before a TimeoutException.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            // A new read-only connection is opened and closed each round, so each poll reads the
            // status the processor has committed by then.
            using var connection = new SqliteConnection($"Data Source={archive.DatabasePath};Mode=ReadOnly;Pooling=false");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT FileName, OcrStatus FROM Attachments;";
            var status = new Dictionary<string, string>();
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    status[reader.GetString(0)] = reader.GetString(1);
            if (!status.ContainsValue("Pending"))
                return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("Anhänge wurden nicht verarbeitet");
    }

    [Fact]
    public async Task AttachmentTextIsFoundOnceTheProcessorHasRun()
    {
        using var archive = new Archive();
        // The processor is registered before the import and started after it, so the attachments
        // already exist when it first runs.
        var processor = new AttachmentProcessorService(archive.Db);
        archive.Db.SetAttachmentProcessor(processor);
        var email = archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Unterlagen", "Anbei.")
            .WithAttachments(("notiz.txt", Encoding.UTF8.GetBytes("Kellerabdichtung nächste Woche")),
                             ("bericht.docx", Documents.Docx("Blitzschutzanlage geprüft"))));
        processor.Start();

        var status = await WaitForProcessorAsync(archive);
        // The processor is disposed before the searches, so they run with it stopped.
        processor.Dispose();

        Assert.Equal("Done", status["notiz.txt"]);
        Assert.Equal("Done", status["bericht.docx"]);
        Assert.Equal(email.Id, Assert.Single(archive.Db.SearchWithFilter(new SearchFilter { SearchText = "Kellerabdichtung" })).Id);
        // "blitzschutz" must find "Blitzschutzanlage" from the DOCX, so the filter search has to
        // match text in lower case and by prefix.
        Assert.Equal(email.Id, Assert.Single(archive.Db.SearchWithFilter(new SearchFilter { SearchText = "blitzschutz" })).Id);
        // The mail body itself is only "Anbei.", so BodyContains "geprüft" can only match through
        // the attachment text.
        Assert.Equal(email.Id, Assert.Single(archive.Db.SearchWithFilter(new SearchFilter { BodyContains = "geprüft" })).Id);
    }

    [Fact]
    public async Task ImagesWaitForTheOcrApiAndAttachmentsWithoutTheirEmlAreSkipped()
    {
        using var archive = new Archive();
        // The bytes start with the PNG signature. An image needs OCR, so the processor leaves it
        // at AzurePending instead of Done.
        archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Scan", "Anbei.")
            .WithAttachments(("scan.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 })));
        var gone = archive.Import(Mail.Create("anna@example.org", "bob@example.net", "Weg", "Anbei.")
            .WithAttachments(("weg.txt", Encoding.UTF8.GetBytes("verloren"))));
        // With its EML file deleted, the attachment has nothing to read, and the processor marks
        // it Skipped.
        File.Delete(Path.Combine(archive.Storage, gone.EmlFileName));
        using var processor = new AttachmentProcessorService(archive.Db);
        archive.Db.SetAttachmentProcessor(processor);

        processor.Start();
        var status = await WaitForProcessorAsync(archive);

        Assert.Equal("AzurePending", status["scan.png"]);
        Assert.Equal("Skipped", status["weg.txt"]);
    }

    [Fact]
    public void TheExtractorReadsOfficeFilesTextAndPdf()
    {
        using var dir = new TempDir();
        string Write(string name, byte[] data)
        {
            File.WriteAllBytes(dir.File(name), data);
            return dir.File(name);
        }

        var docx = AttachmentTextExtractor.ExtractText(Write("a.docx", Documents.Docx("Dachrinne erneuern")));
        var xlsx = AttachmentTextExtractor.ExtractText(Write("b.xlsx", Documents.Xlsx("Kostenstelle", 4711, "Umlage")));
        var xls = AttachmentTextExtractor.ExtractText(Write("c.xls", Documents.Xls("Heizkörper", 12)));
        var txt = AttachmentTextExtractor.ExtractText(Write("d.txt", Encoding.UTF8.GetBytes("Zählerstand 1234\n")));
        var pdf = AttachmentTextExtractor.ExtractText(Write("e.pdf", Documents.Pdf("Wartungsvertrag fuer die Heizungsanlage im Keller")));

        // Every result must be both Success and local; if one is not, r.Error is shown as the
        // failure message.
        Assert.All(new[] { docx, xlsx, xls, txt, pdf }, r => Assert.True(r.Success && r.IsLocal, r.Error));
        Assert.Equal("Dachrinne erneuern", docx.Text);
        Assert.Equal("Kostenstelle 4711 Umlage", xlsx.Text);
        Assert.Equal("Heizkörper 12 Ja", xls.Text);
        // Plain text is returned as stored, trailing newline included.
        Assert.Equal("Zählerstand 1234\n", txt.Text);
        Assert.Equal("Wartungsvertrag fuer die Heizungsanlage im Keller", pdf.Text);
        Assert.Equal(1, pdf.PageCount);
    }

    [Fact]
    public void APdfWithoutTextLayerIsLeftForOcrAndADamagedFileGivesAnError()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("scan.pdf"), Documents.Pdf(null));
        File.WriteAllBytes(dir.File("kaputt.docx"), Encoding.UTF8.GetBytes("kein Word-Dokument"));

        var scan = AttachmentTextExtractor.ExtractText(dir.File("scan.pdf"));
        var damaged = AttachmentTextExtractor.ExtractText(dir.File("kaputt.docx"));

        // A PDF without a text layer is a success that is not local and has no text, which leaves
        // it for OCR rather than marking it as an error.
        Assert.True(scan.Success);
        Assert.False(scan.IsLocal);
        Assert.Null(scan.Text);
        Assert.False(damaged.Success);
        // The error of a file named .docx that is not a Word document begins with the format,
        // "DOCX:".
        Assert.StartsWith("DOCX:", damaged.Error);
    }

    /// <summary>
    /// Extensions are matched without regard to case (a.DOCX). PDFs are supported and not sent to
    /// OCR by name, images need OCR, and zip is not supported.
    /// </summary>
    [Theory]
    [InlineData("a.DOCX", true, false)]
    [InlineData("a.pdf", true, false)]
    [InlineData("a.jpeg", true, true)]
    [InlineData("a.tif", true, true)]
    [InlineData("a.zip", false, false)]
    public void SupportedTypesAndThoseOnlyOcrReads(string fileName, bool supported, bool ocr)
    {
        Assert.Equal(supported, AttachmentTextExtractor.IsSupported(fileName));
        Assert.Equal(ocr, AttachmentTextExtractor.RequiresAzure(fileName));
    }
}
