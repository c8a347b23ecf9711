/*
 * Tests the license state: the trial period, activation, signature checks and revoked tokens. Each
 * test gets its own temporary folder holding lizenz.json. The constructor points the registry
 * witness at a file in that folder, and Dispose resets both static overrides. Server swaps the
 * real license server for a fixed reply, so every test runs without a network.
 */
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

/// Lizenz.Ersatz und Lizenz.RegistryErsatz sind statisch: diese Tests laufen allein.
[CollectionDefinition("Lizenz", DisableParallelization = true)]
public class LizenzSammlung;

[Collection("Lizenz")]
public class LizenzTests : IDisposable
{
    readonly string o = Hilfe.Ordner();
    string Datei => Path.Combine(o, "lizenz.json");

    /// <summary>
    /// The trial start is kept in two places, lizenz.json and this registry file, so a test can
    /// change or delete either one alone.
    /// </summary>
    public LizenzTests() => Lizenz.RegistryErsatz = Path.Combine(o, "registry.txt");
    public void Dispose() { Lizenz.Ersatz = null; Lizenz.RegistryErsatz = null; }

    /// Ein Lizenzserver, der immer gleich antwortet - nie mit einer gueltigen Unterschrift.
    internal static void Server(int status, string? antwort, string? fehler = null) =>
        Lizenz.Ersatz = (_, _) => Task.FromResult((status, antwort is null ? null : JsonNode.Parse(antwort)!.AsObject(), fehler));

    /// <summary>
    /// Round-trip ISO 8601 in UTC, the format the tests compare with testBeginn.
    /// </summary>
    static string VorTagen(double tage) => DateTimeOffset.UtcNow.AddDays(-tage).ToString("o");
    void Schreiben(JsonObject d) => File.WriteAllText(Datei, d.ToJsonString());
    JsonObject Gelesen() => JsonNode.Parse(File.ReadAllText(Datei))!.AsObject();
    static (string?, bool) Art(JsonObject z) => ((string?)z["art"], (bool)z["darf"]!);

    [Fact]
    public void Probezeit_zaehlt_die_Tage()
    {
        var z = new Lizenz(o).Zustand();
        Assert.Equal(("test", true), Art(z));
        Assert.Equal(Lizenz.Testtage, (int)z["testRest"]!);
        // The first Zustand call starts the trial and writes the same start to both witnesses.
        Assert.Equal((string?)Gelesen()["testBeginn"], File.ReadAllText(Lizenz.RegistryErsatz!));
        Schreiben(new JsonObject { ["testBeginn"] = VorTagen(9.5) });
        // With the registry witness gone, only the file's start 9.5 days ago counts, and the
        // remaining days are rounded up to 5.
        File.Delete(Lizenz.RegistryErsatz!);
        Assert.Equal(5, new Lizenz(o).TestRest());   // ein angefangener Tag zaehlt
    }

    [Fact]
    public void Abgelaufene_Probezeit_verweigert_auch_mit_neuem_Beginn_in_der_Datei()
    {
        var alt = VorTagen(15);
        Schreiben(new JsonObject { ["testBeginn"] = alt });
        var l = new Lizenz(o);
        Assert.Equal(("abgelaufen", false), Art(l.Zustand()));
        Assert.Equal(0, (int)l.Zustand()["testRest"]!);
        // Der aeltere Zeuge (hier die Registrierung) gilt und wird zurueckgeschrieben.
        Schreiben(new JsonObject { ["testBeginn"] = VorTagen(0) });
        // Writing a newer start to the file changes neither the verdict nor the stored value.
        Assert.False(l.Darf());
        Assert.Equal(alt, (string?)Gelesen()["testBeginn"]);
    }

    [Theory]
    [InlineData(200, """{"gueltig":false,"grund":"Token unbekannt"}""", null, "Token unbekannt")]
    [InlineData(429, null, null, "ausgelastet")]
    [InlineData(200, """{"gueltig":true,"nutzlast":"{\"token\":\"LANVEDOR-TEST-1\"}","signatur":"AAAA"}""", null, "keine gültige Unterschrift")]
    [InlineData(0, null, "Keine Verbindung: weg", "Keine Verbindung")]
    public async Task Aktivieren_wird_abgelehnt(int status, string? antwort, string? fehler, string erwartet)
    {
        // The four cases are: an explicit refusal, HTTP 429, a positive reply whose signature does
        // not verify, and no connection (status 0 plus error text).
        Server(status, antwort, fehler);
        var l = new Lizenz(o);
        var (ok, grund) = await l.Aktivieren(" lanvedor-test-1 ");
        Assert.False(ok);
        Assert.Contains(erwartet, grund);
        var z = l.Zustand();
        // After a failed activation the state stays "test" with an empty token, so nothing from
        // the rejected reply is kept.
        Assert.Equal(("test", ""), ((string?)z["art"], (string?)z["token"]));
    }

    [Fact]
    public void Freischaltung_ohne_gueltige_Unterschrift_gilt_nicht()
    {
        Schreiben(new JsonObject
        {
            ["testBeginn"] = VorTagen(1), ["token"] = "GLXM-0000", ["master"] = true, ["aktiv"] = true, ["geprueftAm"] = VorTagen(0),
            ["nutzlast"] = new JsonObject { ["token"] = "GLXM-0000", ["rechner"] = Lizenz.RechnerId() }.ToJsonString(),
            ["signatur"] = Convert.ToBase64String(new byte[256]),
        });
        // Master flag, active flag and a fresh check date still give "ungueltig", because the
        // stored signature does not verify against the payload.
        Assert.Equal(("ungueltig", false), Art(new Lizenz(o).Zustand()));
    }

    [Fact]
    public async Task Zurueckgezogener_Token_und_Token_entfernen()
    {
        var beginn = VorTagen(20);
        Schreiben(new JsonObject
        {
            ["testBeginn"] = beginn, ["token"] = "LANVEDOR-TEST-1", ["aktiv"] = true, ["geprueftAm"] = VorTagen(1), ["signatur"] = "AAAA",
        });
        var l = new Lizenz(o);
        // The last check was one day ago, and the test expects that to be due.
        Assert.True(l.NachpruefenFaellig());
        Server(200, """{"gueltig":false,"grund":"Token zurückgezogen"}""");
        var z = await l.Nachpruefen();
        // The trial began 20 days ago, so the rejection falls back to "abgelaufen" rather than the
        // trial, and the server's reason ends up in "abgelehnt".
        Assert.Equal(("abgelaufen", false, "Token zurückgezogen"), ((string?)z["art"], (bool)z["darf"]!, (string?)z["abgelehnt"]));
        l.TokenEntfernen();
        var d = Gelesen();
        // TokenEntfernen drops the token and the rejection but keeps testBeginn, so removing a
        // token cannot restart the trial.
        Assert.Equal((null, null, beginn), ((string?)d["token"], (string?)d["abgelehnt"], (string?)d["testBeginn"]));
    }
}
