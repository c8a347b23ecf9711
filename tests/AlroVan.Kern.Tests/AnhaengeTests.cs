using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class AnhaengeTests(TresorVorlage v) : IClassFixture<TresorVorlage>
{
    static readonly byte[] Inhalt = Encoding.UTF8.GetBytes("Vertrag Seite 1");

    [Fact]
    public void Anhang_ablegen_und_laden()
    {
        var t = v.Kopie(out var o);
        var a = new Anhaenge(o);
        var aid = a.Speichern(t.SchluesselKopie(), Inhalt);
        var id = t.Speichern(new JsonObject
        {
            ["name"] = "Vertrag",
            ["anhaenge"] = new JsonArray(new JsonObject { ["id"] = aid, ["name"] = "vertrag.txt", ["groesse"] = Inhalt.Length }),
        });
        var datei = Assert.Single(Directory.GetFiles(Path.Combine(o, "anhaenge")));
        Assert.DoesNotContain("Vertrag", File.ReadAllText(datei));
        var gespeichert = (string)t.Holen(id)!["anhaenge"]![0]!["id"]!;
        Assert.Equal(Inhalt, new Anhaenge(o).Laden(t.SchluesselKopie(), gespeichert));
    }

    [Fact]
    public void Falscher_Schluessel_fehlende_Datei_und_Groesse()
    {
        var o = Hilfe.Ordner();
        var a = new Anhaenge(o);
        var schluessel = Krypto.Zufall(32);
        var aid = a.Speichern(schluessel, Inhalt);
        Assert.ThrowsAny<CryptographicException>(() => a.Laden(Krypto.Zufall(32), aid));
        Assert.Equal("nicht_gefunden", Assert.Throws<InvalidOperationException>(() => a.Laden(schluessel, "../" + aid + "x")).Message);
        var gross = Assert.Throws<InvalidOperationException>(() => a.Speichern(schluessel, new byte[Anhaenge.MaxBytes + 1]));
        Assert.Equal("anhang_gross", gross.Message);
        Assert.Single(Directory.GetFiles(Path.Combine(o, "anhaenge")));
    }

    [Fact]
    public void Aufraeumen_behaelt_benutzte_und_junge_Dateien()
    {
        var o = Hilfe.Ordner();
        var a = new Anhaenge(o);
        var s = Krypto.Zufall(32);
        string benutzt = a.Speichern(s, Inhalt), verwaist = a.Speichern(s, Inhalt), jung = a.Speichern(s, Inhalt);
        foreach (var aid in new[] { benutzt, verwaist })
            File.SetLastWriteTimeUtc(Path.Combine(o, "anhaenge", aid + ".glxa"), DateTime.UtcNow.AddDays(-2));
        Assert.Equal(1, a.Aufraeumen([benutzt]));
        Assert.Equal(Inhalt, a.Laden(s, benutzt));
        Assert.Equal(Inhalt, a.Laden(s, jung));
        Assert.Throws<InvalidOperationException>(() => a.Laden(s, verwaist));
    }
}
