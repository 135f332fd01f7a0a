using MyMailFinder.Models;

namespace MyMailFinder.Tests;

public class ImportTests
{
    [Fact]
    public void ImportedMailIsFoundByAWordOfItsBody()
    {
        using var archive = new Archive();
        var email = archive.Import(Mail.Create("anna@example.org", "bob@example.org", "Angebot", "Das Angebot für die Dachsanierung liegt bei."));

        var hits = archive.Db.SearchWithFilter(new SearchFilter { SearchText = "Dachsanierung" });

        Assert.Equal(email.Id, Assert.Single(hits).Id);
    }
}
