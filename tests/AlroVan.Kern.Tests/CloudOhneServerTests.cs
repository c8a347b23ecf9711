using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class CloudOhneServerTests
{
    [Fact]
    public void Nach_dem_Trennen_laesst_sich_ein_Eintrag_endgueltig_loeschen()
    {
        var ordner = Hilfe.Ordner();
        var t = new Tresor(ordner);
        t.Anlegen("richtig-lang");
        var id = t.Speichern(new JsonObject { ["name"] = "Bank" });
        new Cloud(t, ordner).Trennen();
        t.Endgueltig(id);
        Assert.Null(t.Holen(id));
        Assert.Empty(t.Roh);
    }
}
