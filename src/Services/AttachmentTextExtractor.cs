/*
 * Turns a document attachment into plain text for search, dispatching on the file extension. DOCX,
 * XLSX, XLS, TXT and PDF are read locally with OpenXML, NPOI or PdfPig, and the result reports
 * text, a page or sheet count, and whether local reading was enough. A PDF whose text layer is too
 * thin comes back with IsLocal false and no text, which marks it for Azure Document Intelligence.
 * Read failures become an Error result through Fail instead of an exception, so one broken
 * attachment does not stop the caller.
 */
namespace MyMailFinder.Services;

/// <summary>
/// Extrahiert Rohtext aus Anhangs-Dokumenten ohne KI-Analyse.
/// Unterstützte Formate: DOCX, XLSX, XLS, TXT, PDF.
/// Bild-basierte PDFs (keine durchsuchbare Text-Ebene) erfordern Azure Document Intelligence.
/// </summary>
public static class AttachmentTextExtractor
{
    /// <summary>
    /// Average characters per page below which a PDF counts as image-based; the division is
    /// integer, so 3 pages with 89 characters give 29 and count as image-based, while 90 characters
    /// give 30 and do not.
    /// </summary>
    private const int MinCharsPerPageForSearchablePdf = 30;

    /// <summary>
    /// Extrahiert Text direkt wenn möglich.
    /// IsLocal=false + Text=null → Datei muss per Azure Document Intelligence analysiert werden.
    /// </summary>
    public static AttachmentExtractionResult ExtractText(string filePath)
    {
        // Lowercasing lets ".PDF" match; a path without an extension yields an empty string and
        // falls to the default arm, which returns no text, no error and IsLocal true.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".docx" => ExtractFromDocx(filePath),
            ".xlsx" => ExtractFromXlsx(filePath),
            ".xls" => ExtractFromXls(filePath),
            ".txt" => ExtractFromTxt(filePath),
            ".pdf" => ExtractFromPdf(filePath),
            _ => new AttachmentExtractionResult { IsLocal = true, Text = null, PageCount = 0 }
        };
    }

    /// <summary>Prüft ob der Dateityp durch Azure Document Intelligence analysiert werden kann.</summary>
    public static bool IsSupported(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // Also accepts image types, which ExtractText sends to its default arm; those are the
        // types RequiresAzure names.
        return ext is ".docx" or ".xlsx" or ".xls" or ".txt" or ".pdf" or
                      ".jpg" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp";
    }

    /// <summary>Prüft ob ein lokal nicht lesbares PDF/Bild über Azure verarbeitet werden muss.</summary>
    public static bool RequiresAzure(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // PDF is not listed: whether a PDF needs Azure is only known after ExtractFromPdf has
        // measured its text layer.
        return ext is ".jpg" or ".jpeg" or ".png" or ".tiff" or ".tif" or ".bmp";
    }

    // ──────────────── DOCX ────────────────

    private static AttachmentExtractionResult ExtractFromDocx(string path)
    {
        try
        {
            // The false argument opens the package read-only.
            using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null)
                return Fail("Word-Dokument konnte nicht gelesen werden");

            var sb = new System.Text.StringBuilder();
            // Descendants also reaches paragraphs nested in tables, each written as its own line;
            // blank paragraphs are dropped, and PageCount stays 1 whatever the document length.
            foreach (var para in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
            {
                var text = para.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }

            return new AttachmentExtractionResult
            {
                Text = sb.ToString().Trim(),
                IsLocal = true,
                PageCount = 1
            };
        }
        catch (Exception ex)
        {
            return Fail($"DOCX: {ex.Message}");
        }
    }

    // ──────────────── XLSX (OpenXML) ────────────────

    private static AttachmentExtractionResult ExtractFromXlsx(string path)
    {
        try
        {
            using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
            var wbPart = doc.WorkbookPart;
            if (wbPart == null)
                return Fail("Excel-Datei konnte nicht geöffnet werden");

            var sharedParts = wbPart.SharedStringTablePart;
            // Cells of shared-string type hold an index into this array, which GetXlsxCellValue
            // resolves.
            var shared = sharedParts != null
                ? sharedParts.SharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>()
                              .Select(s => s.InnerText).ToArray()
                : Array.Empty<string>();

            var sb = new System.Text.StringBuilder();
            int sheetCount = 0;

            foreach (var wsPart in wbPart.WorksheetParts)
            {
                var sheetData = wsPart.Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
                if (sheetData == null) continue;

                foreach (var row in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
                {
                    // Empty cells are dropped before joining, so column positions are not kept in
                    // the output line.
                    var values = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>()
                        .Select(c => GetXlsxCellValue(c, shared))
                        .Where(v => !string.IsNullOrWhiteSpace(v));
                    var line = string.Join(" ", values);
                    if (!string.IsNullOrWhiteSpace(line))
                        sb.AppendLine(line);
                }
                // Sheets without SheetData skip this increment, so the count covers only sheets
                // with data; Math.Max makes it at least 1.
                sheetCount++;
            }

            return new AttachmentExtractionResult
            {
                Text = sb.ToString().Trim(),
                IsLocal = true,
                PageCount = Math.Max(1, sheetCount)
            };
        }
        catch (Exception ex)
        {
            return Fail($"XLSX: {ex.Message}");
        }
    }

    // ──────────────── XLS (NPOI) ────────────────

    private static AttachmentExtractionResult ExtractFromXls(string path)
    {
        try
        {
            // HSSFWorkbook reads the older binary Excel format, which the OpenXML path cannot
            // open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            var wb = new NPOI.HSSF.UserModel.HSSFWorkbook(stream);
            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                var sheet = wb.GetSheetAt(i);
                if (sheet == null) continue;

                // LastRowNum is the index of the last row, hence the inclusive bound; rows never
                // written come back null from GetRow and are skipped.
                for (int row = 0; row <= sheet.LastRowNum; row++)
                {
                    var r = sheet.GetRow(row);
                    if (r == null) continue;

                    var cells = new List<string>();
                    // The upper bound LastCellNum - 1 ends the scan at the row's last cell index.
                    for (int col = 0; col <= r.LastCellNum - 1; col++)
                    {
                        var cell = r.GetCell(col);
                        if (cell == null) continue;
                        var val = GetXlsCellValue(cell);
                        if (!string.IsNullOrWhiteSpace(val))
                            cells.Add(val);
                    }

                    if (cells.Count > 0)
                        sb.AppendLine(string.Join(" ", cells));
                }
            }

            // Unlike the XLSX path, PageCount here counts every sheet, including empty ones.
            return new AttachmentExtractionResult
            {
                Text = sb.ToString().Trim(),
                IsLocal = true,
                PageCount = Math.Max(1, wb.NumberOfSheets)
            };
        }
        catch (Exception ex)
        {
            return Fail($"XLS: {ex.Message}");
        }
    }

    // ──────────────── TXT ────────────────

    private static AttachmentExtractionResult ExtractFromTxt(string path)
    {
        try
        {
            // The text is returned as read, not trimmed like the other formats.
            var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return new AttachmentExtractionResult { Text = text, IsLocal = true, PageCount = 1 };
        }
        catch (Exception ex)
        {
            return Fail($"TXT: {ex.Message}");
        }
    }

    // ──────────────── PDF (PdfPig) ────────────────

    private static AttachmentExtractionResult ExtractFromPdf(string path)
    {
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
            int pages = doc.NumberOfPages;
            var sb = new System.Text.StringBuilder();

            foreach (var page in doc.GetPages())
            {
                // Words are joined with single spaces, so the page's original line breaks are
                // lost; each page becomes one line.
                var pageText = string.Concat(page.GetWords().Select(w => w.Text + " "));
                sb.AppendLine(pageText.Trim());
            }

            // Length is measured after the per-page newlines are added, so they count toward the
            // per-page average; a PDF with zero pages is never treated as image-based and returns
            // an empty local text.
            var text = sb.ToString().Trim();

            // Bild-basiertes PDF: wenig oder kein Text pro Seite → Azure benötigt
            bool isImageBased = pages != 0 && text.Length / Math.Max(1, pages) < MinCharsPerPageForSearchablePdf;
            return new AttachmentExtractionResult
            {
                Text = isImageBased ? null : text,
                IsLocal = !isImageBased,
                PageCount = pages
            };
        }
        catch (Exception ex)
        {
            return Fail($"PDF: {ex.Message}");
        }
    }

    // ──────────────── Hilfsmethoden ────────────────

    private static string GetXlsxCellValue(DocumentFormat.OpenXml.Spreadsheet.Cell cell, string[] shared)
    {
        // Inline-string cells keep their text in <is> instead of a CellValue.
        if (cell.CellValue == null) return cell.InlineString?.InnerText ?? string.Empty;
        // For a shared-string cell this text is an index; a non-numeric or out-of-range index
        // falls through and the raw value is returned.
        var val = cell.CellValue.Text;
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
            && int.TryParse(val, out int idx) && idx < shared.Length)
            return shared[idx];
        return val ?? string.Empty;
    }

    /// <summary>
    /// Dates print as dd.MM.yyyy and booleans as "Ja" or "Nein"; formula cells use their cached
    /// result, where a numeric result is printed as a plain number without the date check.
    /// </summary>
    private static string GetXlsCellValue(NPOI.SS.UserModel.ICell cell) => cell?.CellType switch
    {
        NPOI.SS.UserModel.CellType.String => cell.StringCellValue,
        NPOI.SS.UserModel.CellType.Numeric => NPOI.SS.UserModel.DateUtil.IsCellDateFormatted(cell)
            ? cell.DateCellValue?.ToString("dd.MM.yyyy") ?? ""
            : cell.NumericCellValue.ToString(),
        NPOI.SS.UserModel.CellType.Boolean => cell.BooleanCellValue ? "Ja" : "Nein",
        NPOI.SS.UserModel.CellType.Formula => cell.CachedFormulaResultType switch
        {
            NPOI.SS.UserModel.CellType.String => cell.StringCellValue,
            NPOI.SS.UserModel.CellType.Numeric => cell.NumericCellValue.ToString(),
            NPOI.SS.UserModel.CellType.Boolean => cell.BooleanCellValue ? "Ja" : "Nein",
            _ => string.Empty
        },
        _ => string.Empty
    };

    /// <summary>
    /// Failures keep IsLocal true with Text null, so a caller tells them apart from an image-based
    /// PDF by the Error field.
    /// </summary>
    private static AttachmentExtractionResult Fail(string error) =>
        new() { Error = error, IsLocal = true, PageCount = 0 };
}
