using MyMailFinder.Data;
using MyMailFinder.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MyMailFinder.Services;

public class EmailImportService
{
    private readonly IEmailRepository _db;
    private readonly EmlParserService _parser;
    private readonly string _emlStoragePath;

    public EmailImportService(IEmailRepository db, EmlParserService parser, string emlStoragePath)
    {
        _db = db;
        _parser = parser;
        _emlStoragePath = emlStoragePath;
        Directory.CreateDirectory(_emlStoragePath);
    }

    // Importiert eine einzelne .eml-Datei und kopiert sie in den lokalen Speicher
    public Email? ImportEmlFile(string filePath, long accountId, string accountEmail)
    {
        Email? email = null;
        try
        {
            email = _parser.ParseEmlFile(filePath, accountId, accountEmail);

            // Duplikat-Check
            if (_db.InsertEmail(email) == 0)
            {
                return null; // Bereits importiert
            }

            // EML-Datei lokal speichern mit ID im Dateinamen
            email.EmlFileName = email.GenerateFileNameWithId();
            var destPath = Path.Combine(_emlStoragePath, email.EmlFileName);
            // Overwrites an existing file with the same name. If the copy fails, the catch removes
            // the database row again.
            File.Copy(filePath, destPath, true);

            // Dateigröße aktualisieren
            var fileInfo = new FileInfo(destPath);
            email.FileSize = fileInfo.Length;
            _db.UpdateEmlFileName(email.Id, email.EmlFileName, email.FileSize);

            // Anhänge speichern
            foreach (var attachment in email.Attachments)
            {
                attachment.EmailId = email.Id;
                attachment.FilePath = destPath;  // Zeigt auf die lokale E-Mail-Datei
                _db.InsertAttachment(attachment);
            }

            return email;
        }
        catch (Exception)
        {
            // A file that cannot be read counts as skipped, like a duplicate. A failure after the
            // row was inserted removes the row and its attachments again, so that no mail is left
            // without its stored file and a later import can take it; that error goes to the caller.
            if (email is { Id: > 0 })
            {
                _db.DeleteEmail(email.Id);
                throw;
            }
            return null;
        }
    }

    // Importiert alle .eml-Dateien aus einem Verzeichnis (rekursiv)
    public async Task<ImportResult> ImportDirectoryAsync(string directoryPath, long accountId, string accountEmail, IProgress<ImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = new ImportResult();
        var files = Directory.GetFiles(directoryPath, "*.eml", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
        result.TotalFiles = files.Length;

        for (int i = 0; i < files.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var importedEmail = ImportEmlFile(files[i], accountId, accountEmail);
            if (importedEmail != null)
                result.ImportedCount++;
            else
                result.SkippedCount++;

            progress?.Report(new ImportProgress
            {
                Current = i + 1,
                Total = files.Length,
                CurrentFile = Path.GetFileName(files[i]),
                ImportedCount = result.ImportedCount,
                SkippedCount = result.SkippedCount
            });

            // Alle 50 Dateien kurz pausieren
            if (i % 50 == 0)
                await Task.Delay(1, cancellationToken);
        }

        return result;
    }

    // Rebuild: importiert alle .eml aus dem lokalen Speicher neu in die Datenbank,
    // bestimmt die Richtung (Incoming/Outgoing) und benennt die Dateien nach dem
    // Standardschema mit ID um.
    public async Task<ImportResult> RebuildFromStorageAsync(long accountId, string accountEmail, IProgress<ImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = new ImportResult();
        // nur .eml im obersten Verzeichnis, keine Unterordner
        var files = Directory.GetFiles(_emlStoragePath, "*.eml", SearchOption.TopDirectoryOnly).OrderBy(f => f).ToArray();
        result.TotalFiles = files.Length;

        for (int i = 0; i < files.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var originalPath = files[i];

                var email = _parser.ParseEmlFile(originalPath, accountId, accountEmail);

                // Richtung bestimmen: zuerst über den Dateinamen, sonst über die Received-Header
                var parentName = Path.GetFileNameWithoutExtension(originalPath);
                email.Direction = DetectDirectionFromFileName(parentName)
                    ?? DetectDirectionFromHeaders(originalPath).GetValueOrDefault();
                // MessageId pro Datei eindeutig machen
                email.MessageId = $"{email.MessageId}__file{i}";

                var insertedId = _db.InsertEmail(email);
                if (insertedId == 0)
                {
                    // Fallback for a clash that is still there: a random MessageId forces the
                    // insert, so no stored file is left without a row.
                    email.MessageId = $"rebuild_{Guid.NewGuid():N}";
                    insertedId = _db.InsertEmail(email);
                }

                if (insertedId > 0)
                {
                    // Umbenennen nach dem Standardschema mit ID im Dateinamen
                    var newFileName = email.GenerateFileNameWithId();
                    var newPath = Path.Combine(_emlStoragePath, newFileName);
                    if (!originalPath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Namenskollisionen auffangen
                        while (File.Exists(newPath))
                        {
                            // Adding the loop index keeps the name unique, because each index is
                            // used only once in a run; a name left by an earlier run gets it again.
                            newFileName = $"{Path.GetFileNameWithoutExtension(newFileName)}_{i}.eml";
                            newPath = Path.Combine(_emlStoragePath, newFileName);
                        }
                        File.Move(originalPath, newPath);
                    }

                    email.EmlFileName = newFileName;
                    var fileInfo = new FileInfo(newPath);
                    email.FileSize = fileInfo.Length;
                    _db.UpdateEmlFileName(email.Id, email.EmlFileName, email.FileSize);

                    foreach (var attachment in email.Attachments)
                    {
                        attachment.EmailId = email.Id;
                        attachment.FilePath = newPath;
                        _db.InsertAttachment(attachment);
                    }
                    result.ImportedCount++;
                }
                else
                {
                    result.SkippedCount++;
                }
            }
            catch (Exception)
            {
                result.SkippedCount++;
            }

            progress?.Report(new ImportProgress
            {
                Current = i + 1,
                Total = files.Length,
                CurrentFile = Path.GetFileName(files[i]),
                ImportedCount = result.ImportedCount,
                SkippedCount = result.SkippedCount
            });

            // Alle 50 Dateien kurz pausieren
            if (i % 50 == 0)
                await Task.Delay(1, cancellationToken);
        }

        return result;
    }

    private static EmailDirection? DetectDirectionFromFileName(string fileName)
    {
        // Format: {Kontakt} - (von|an) ...
        var sep = fileName.Split(" - ", StringSplitOptions.None);
        if (sep.Length < 2) return null;
        var rest = sep[1].Trim().ToLowerInvariant();
        // Example: "Müller - von Anna.eml" gives Incoming, and "Müller - an Anna.eml" gives
        // Outgoing. Only the second part is checked, and the match ignores case.
        return rest.StartsWith("von ") ? EmailDirection.Incoming
             : rest.StartsWith("an ")  ? EmailDirection.Outgoing
             : null;
    }

    private static EmailDirection? DetectDirectionFromHeaders(string emlFilePath)
    {
        // Received-Header bis zum Body zählen: ≥ 2 → eingehend;
        // keiner → ausgehend; genau einer → unbestimmt.
        try
        {
            var receivedCount = 0;
            using var reader = new StreamReader(emlFilePath);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // The first empty line ends the header block, so Received lines inside the body
                // are not counted.
                if (line.Length == 0) break;
                if (line.StartsWith("Received:", StringComparison.OrdinalIgnoreCase))
                    receivedCount++;
            }
            if (receivedCount >= 2) return EmailDirection.Incoming;
            if (receivedCount == 0)  return EmailDirection.Outgoing;
        }
        catch { }
        return null;
    }
}

public class ImportResult
{
    public int TotalFiles { get; set; }
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
}

public class ImportProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
}
