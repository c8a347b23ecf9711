using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

[Collection("Lizenz")]
public class AktualisierungTests : IDisposable
{
    readonly string o = Hilfe.Ordner();

    public AktualisierungTests() => Lizenz.RegistryErsatz = Path.Combine(o, "registry.txt");
    public void Dispose() { Lizenz.Ersatz = null; Lizenz.RegistryErsatz = null; }

    [Fact]
    public async Task Planung_verweigert_ohne_und_mit_falscher_Unterschrift()
    {
        var l = new Lizenz(o);
        var u = new Aktualisierung(l);
        Assert.Contains("keine beglaubigte Angabe", u.Planung().grund);
        var angabe = new JsonObject
        {
            ["produkt"] = "lanvedor-passwort-windows", ["version"] = "9.0.0", ["sha256"] = new string('a', 64),
            ["downloadUrl"] = "https://updates.example/setup.exe",
        }.ToJsonString();
        LizenzTests.Server(200, new JsonObject
        {
            ["version"] = "9.0.0", ["versionNutzlast"] = angabe, ["versionSignatur"] = Convert.ToBase64String(new byte[256]),
        }.ToJsonString());
        Assert.True(await l.VersionHolen());
        Assert.Equal(angabe, l.VersionsAuskunft().Nutzlast);
        var (ok, grund, version, _, link) = u.Planung();
        Assert.Equal((false, "", ""), (ok, version, link));
        Assert.Contains("keine gültige Unterschrift", grund);
        Assert.Equal((false, grund), u.Starten(Path.Combine(o, "setup.exe")));
    }

    [Fact]
    public void Neuer_vergleicht_Versionen()
    {
        Assert.True(Aktualisierung.Neuer("1.10.0-beta", "1.9"));
        Assert.True(Aktualisierung.Neuer("0.3", "0.2.6"));
        Assert.False(Aktualisierung.Neuer("1.2", "1.2.0"));
        Assert.False(Aktualisierung.Neuer("0.2.5", "0.2.6"));
    }
}
