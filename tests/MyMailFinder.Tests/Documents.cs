/*
 * Builds small Word, Excel (.xlsx and .xls) and PDF files in memory and returns their bytes, so
 * tests get attachments of each kind without files on disk. Each method creates its document with
 * the matching library, adds only enough content to carry the given text or number, and serializes
 * it to a byte array. The methods share no state.
 */
using DocumentFormat.OpenXml.Packaging;
using NPOI.HSSF.UserModel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace MyMailFinder.Tests;

/// <summary>Test documents, made with the libraries the program reads them with.</summary>
public static class Documents
{
    public static byte[] Docx(string text)
    {
        using var stream = new MemoryStream();
        // The document sits in its own using block so it is disposed, and so saved into the
        // stream, before ToArray copies the bytes.
        using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
        }
        return stream.ToArray();
    }

    /// <summary>One sheet: a shared-string cell, a number cell and an inline-string cell.</summary>
    public static byte[] Xlsx(string sharedText, int number, string inlineText)
    {
        using var stream = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var workbook = doc.AddWorkbookPart();
            workbook.Workbook = new X.Workbook();
            var sheet = workbook.AddNewPart<WorksheetPart>();
            // The shared-string cell holds index 0, the one item of the shared string table added
            // below; the number cell has no data type, so it counts as a number.
            sheet.Worksheet = new X.Worksheet(new X.SheetData(new X.Row(
                new X.Cell { DataType = X.CellValues.SharedString, CellValue = new X.CellValue("0") },
                new X.Cell { CellValue = new X.CellValue(number.ToString()) },
                new X.Cell { DataType = X.CellValues.InlineString, InlineString = new X.InlineString(new X.Text(inlineText)) })));
            workbook.AddNewPart<SharedStringTablePart>().SharedStringTable =
                new X.SharedStringTable(new X.SharedStringItem(new X.Text(sharedText)));
            // The Sheets entry links the worksheet part to the workbook through its relationship
            // id.
            workbook.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Tabelle1" }));
        }
        return stream.ToArray();
    }

    public static byte[] Xls(string text, int number)
    {
        // HSSF writes the binary .xls format; the row holds string, number and boolean cells in
        // columns 0 to 2.
        var workbook = new HSSFWorkbook();
        var row = workbook.CreateSheet("Tabelle1").CreateRow(0);
        row.CreateCell(0).SetCellValue(text);
        row.CreateCell(1).SetCellValue(number);
        row.CreateCell(2).SetCellValue(true);
        using var stream = new MemoryStream();
        workbook.Write(stream);
        return stream.ToArray();
    }

    /// <summary>A one-page PDF; without text it has only a drawn box and no text layer.</summary>
    public static byte[] Pdf(string? text)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // With text, it goes in 12-point Helvetica near the top of the A4 page, since PDF
        // coordinates start at the bottom left.
        if (text is null)
            page.DrawRectangle(new PdfPoint(50, 50), 200, 100);
        else
            page.AddText(text, 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        return builder.Build();
    }
}
