using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class LaufwerkeTests
{
    [Fact]
    public void Vorhandene_nennt_nur_die_noch_nicht_hinterlegten()
    {
        var sys = new TestLaufwerke();
        sys.Verbindungen["Z:"] = @"\\srv\daten";
        sys.Verbindungen["Y:"] = @"\\srv\bilder";
        var lw = new Laufwerke(Hilfe.Ordner(), sys);
        lw.Speichern(new JsonObject { ["buchstabe"] = "z", ["pfad"] = @"\\SRV\daten" });
        Assert.Equal([("Y:", @"\\srv\bilder")], lw.Vorhandene());
    }
}
