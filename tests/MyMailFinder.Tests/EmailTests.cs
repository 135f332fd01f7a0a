/*
 * Checks the file names an Email generates and the text the list shows for size, contact and due
 * date, using hand-built Email objects only.
 */
using MyMailFinder.Models;

namespace MyMailFinder.Tests;

/// <summary>The Email rules the list and the stored file names show.</summary>
public class EmailTests
{
    [Fact]
    public void FileNamesCarryDateDirectionContactAndCleanedSubject()
    {
        // Outgoing names use the first To address after "an"; the slash is removed from the
        // subject, and the Id variant adds the Id padded to eight digits, 42 giving 00000042.
        var outgoing = new Email
        {
            Id = 42,
            SentDate = new DateTime(2024, 3, 5, 14, 7, 9),
            Direction = EmailDirection.Outgoing,
            ToAddresses = "bob@example.net; carl@example.net",
            Subject = "Angebot 3/4",
        };
        // Without a sent date the received date is used; the name shows "von" and the sender, and
        // the 100-character subject is cut to 80.
        var incoming = new Email
        {
            ReceivedDate = new DateTime(2024, 3, 6, 8, 0, 0),
            SenderAddress = "anna@example.org",
            Subject = new string('x', 100),
        };

        Assert.Equal("2024-03-05-140709 - an bob@example.net - Angebot 34.eml", outgoing.GenerateFileName());
        Assert.Equal("2024-03-05-140709_ID-00000042 - an bob@example.net - Angebot 34.eml", outgoing.GenerateFileNameWithId());
        Assert.Equal($"2024-03-06-080000 - von anna@example.org - {new string('x', 80)}.eml", incoming.GenerateFileName());
        Assert.Equal("2024-03-06-080000 - an unknown - No Subject.eml",
            new Email { ReceivedDate = incoming.ReceivedDate, Direction = EmailDirection.Outgoing }.GenerateFileName());
    }

    [Fact]
    public void TheListShowsSizeContactAndDueDate()
    {
        // Size 0 shows as empty; the MB text uses the current culture's decimal separator.
        Assert.Equal(new[] { "", "512 B", "1 KB", $"{1.5:F1} MB" },
            new long[] { 0, 512, 1536, 1572864 }.Select(size => new Email { FileSize = size }.FileSizeDisplay));

        // Outgoing contacts show an arrow and the first name from ToNames; incoming ones the
        // sender name, else its address.
        Assert.Equal("→ Bob", new Email { Direction = EmailDirection.Outgoing, ToNames = "Bob; Carl", ToAddresses = "bob@example.net; carl@example.net" }.DisplayContact);
        Assert.Equal("→ bob@example.net", new Email { Direction = EmailDirection.Outgoing, ToNames = "bob@example.net", ToAddresses = "bob@example.net" }.DisplayContact);
        Assert.Equal("Anna Berg", new Email { SenderName = "Anna Berg", SenderAddress = "anna@example.org" }.DisplayContact);
        Assert.Equal("anna@example.org", new Email { SenderAddress = "anna@example.org" }.DisplayContact);

        Assert.Equal("", new Email().DueDateText);
        // A midnight due date shows the date only; any other time adds hours and minutes.
        Assert.Equal("05.03.2024", new Email { DueDate = new DateTime(2024, 3, 5) }.DueDateText);
        Assert.Equal("05.03.2024 09:30", new Email { DueDate = new DateTime(2024, 3, 5, 9, 30, 0) }.DueDateText);
    }
}
