using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AlroVan.CloudErsatz;
using Microsoft.AspNetCore.Builder;

namespace AlroVan.Kern.Tests;

/// Der Cloud-Ersatz (stubs/cloud) einmal je Testklasse auf 127.0.0.1 mit freiem Port. Jeder Test
/// hat eigene Konten: Kontopasswort "<name>-konto", Cloud-Tresor-Passwort "<name>-wolke".
public sealed class CloudServer : IAsyncLifetime
{
    public string Adresse = "";
    WebApplication? app;
    /// Die geteilten Eintraege von olaf: id zu Recht.
    public readonly Dictionary<string, string> Freigaben = new();
    /// Die Zeile, die carls Cloud schon hat (mit eigenem Eintragsschluessel).
    public static readonly JsonObject Post = new() { ["name"] = "Post", ["url"] = "https://www.post.example/login", ["benutzer"] = "carl", ["passwort"] = "brief-1" };

    public async Task InitializeAsync()
    {
        var nutzer = new JsonArray { new JsonObject { ["name"] = "nora", ["passwort"] = "nora-konto" } };
        var schl = new Dictionary<string, byte[]>();
        var oeffentlich = new Dictionary<string, ECParameters>();
        foreach (var n in new[] { "lena", "carl", "sven", "kurt", "tina", "olaf", "rita", "dora", "paul", "hans", "ida" })
        {
            var (kopf, roh, _) = Krypto.NeuerTresor(n + "-wolke", 1000, 1000);
            using var paar = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            kopf["oeffentlich"] = Krypto.B64(paar.PublicKey.ExportSubjectPublicKeyInfo());
            kopf["privat"] = Krypto.Verschluesseln(roh, paar.ExportPkcs8PrivateKey(), "lanvedor-privat");
            kopf["rev"] = 1L;
            schl[n] = roh;
            oeffentlich[n] = paar.ExportParameters(false);
            nutzer.Add(new JsonObject { ["name"] = n, ["passwort"] = n + "-konto", ["tresor"] = kopf, ["eintraege"] = new JsonArray() });
        }
        JsonArray Zeilen(string n) => (JsonArray)nutzer.First(u => (string?)u!["name"] == n)!["eintraege"]!;
        // Eine Zeile mit eigenem Schluessel, den der Tresorschluessel des Besitzers verpackt.
        byte[] Zeile(string n, string id, JsonObject klar)
        {
            var k = Krypto.Zufall(32);
            Zeilen(n).Add(new JsonObject
            {
                ["id"] = id, ["daten"] = Krypto.EintragVerschluesseln(k, id, klar),
                ["schluessel"] = Krypto.SchluesselVerpacken(schl[n], id, k),
                ["rev"] = 1L, ["erstellt"] = Zeit.Jetzt, ["geaendert"] = Zeit.Jetzt,
            });
            return k;
        }
        Zeile("carl", Krypto.NeueId(), (JsonObject)Post.DeepClone());
        var geteilt = new JsonArray();
        foreach (var recht in new[] { "schreiben", "lesen" })
        {
            var id = Krypto.NeueId();
            Freigaben[id] = recht;
            var k = Zeile("olaf", id, new JsonObject { ["name"] = "Geteilt-" + recht, ["passwort"] = "alt" });
            foreach (var an in recht == "lesen" ? new[] { "rita", "dora" } : ["rita"])
                geteilt.Add(new JsonObject
                {
                    ["von"] = "olaf", ["an"] = an, ["id"] = id, ["recht"] = recht,
                    ["schluessel"] = TeilenPacken(oeffentlich[an], id, k),
                });
        }
        var datei = Path.Combine(Hilfe.Ordner(), "cloud-daten.json");
        File.WriteAllText(datei, new JsonObject { ["benutzer"] = nutzer, ["geteilt"] = geteilt }.ToJsonString());
        app = Ersatz.Bauen(["--urls", "http://127.0.0.1:0", "--daten", datei, "--Logging:LogLevel:Default=Warning"]);
        // Ein neuer Eintrag von ida scheitert wie an einem Serverfehler.
        var ida = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ida:ida-konto"));
        app.Use(async (c, weiter) =>
        {
            if (c.Request.Method == "POST" && c.Request.Path.Value!.EndsWith("/eintraege") && c.Request.Headers.Authorization == ida)
                c.Response.StatusCode = 500;
            else await weiter();
        });
        await app.StartAsync();
        Adresse = app.Urls.First().TrimEnd('/');
    }

    /// Packt den Eintragsschluessel fuer den Empfaenger so, wie Krypto.TeilenEntpacken ihn liest.
    static string TeilenPacken(ECParameters empfaenger, string id, byte[] k)
    {
        using var fremd = ECDiffieHellman.Create(empfaenger);
        using var eigen = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = eigen.ExportParameters(false).Q;
        var s = HKDF.DeriveKey(HashAlgorithmName.SHA256, eigen.DeriveRawSecretAgreement(fremd.PublicKey), 32,
            new byte[32], Encoding.UTF8.GetBytes("lanvedor-teilen:" + id));
        return Krypto.B64([4, .. q.X!, .. q.Y!]) + ":" + Krypto.Verschluesseln(s, k, "lanvedor-teilen:" + id);
    }

    public async Task DisposeAsync()
    {
        if (app != null) await app.DisposeAsync();
    }
}

public class CloudTests(CloudServer server) : IClassFixture<CloudServer>
{
    sealed record Geraet(Tresor T, Cloud C, string Ordner);

    static JsonObject E(string name, string passwort = "geheim") =>
        new() { ["name"] = name, ["benutzer"] = "ich", ["passwort"] = passwort };

    static Geraet Neu(params JsonObject[] eintraege)
    {
        var o = Hilfe.Ordner();
        var t = new Tresor(o);
        t.Anlegen("lokal-passwort");
        foreach (var e in eintraege) t.Speichern(e);
        return new Geraet(t, new Cloud(t, o), o);
    }

    async Task<Geraet> Verbunden(string konto, params JsonObject[] eintraege)
    {
        var g = Neu(eintraege);
        var (ok, fehler, _) = await g.C.Verbinden(server.Adresse, konto, konto + "-konto", konto + "-wolke");
        Assert.True(ok, fehler);
        return g;
    }

    static async Task<(int hoch, int runter)> Abgleich(Geraet g)
    {
        var (ok, fehler, hoch, runter) = await g.C.Abgleichen();
        Assert.True(ok, fehler);
        return (hoch, runter);
    }

    static string? Feld(Geraet g, string id, string feld) => (string?)g.T.Holen(id)?[feld];

    static Tresor.Kurz? Kurz(Geraet g, string id) => g.T.Liste(mitPapierkorb: true).FirstOrDefault(k => k.Id == id);

    [Fact]
    public async Task Browserlogin_gibt_ein_App_Passwort_mit_dem_sich_das_Geraet_verbindet()
    {
        var (ok, fehler, login, token, endpunkt) = await Cloud.LoginStarten(server.Adresse);
        Assert.True(ok, fehler);
        // Vor der Anmeldung im Browser wartet LoginAbwarten, bis es abgebrochen wird.
        using (var kurz = new CancellationTokenSource(1000))
            Assert.False((await Cloud.LoginAbwarten(endpunkt, token, kurz.Token)).ok);

        using var browser = new HttpClient();
        Assert.Contains("<form", await browser.GetStringAsync(login));
        (await browser.PostAsync(login, new FormUrlEncodedContent(new Dictionary<string, string>
            { ["name"] = "lena", ["passwort"] = "lena-konto" }))).EnsureSuccessStatusCode();

        var (fertig, name, appPw, adresse) = await Cloud.LoginAbwarten(endpunkt, token, CancellationToken.None);
        Assert.True(fertig);
        Assert.Equal(("lena", server.Adresse), (name, adresse));
        Assert.NotEqual("lena-konto", appPw);

        var g = Neu();
        Assert.Equal((true, "", 0), await g.C.Verbinden(adresse, name, appPw, "lena-wolke"));
        Assert.True(g.C.Verbunden);
        Assert.Equal(("ok", "lena", adresse), (g.C.Status, g.C.Benutzer, g.C.Adresse));
    }

    [Fact]
    public async Task Ein_Server_ohne_das_Modul_wird_erkannt()
    {
        var (ok, fehler, _, _, _) = await Cloud.LoginStarten(server.Adresse + "/anderes");
        Assert.False(ok);
        Assert.Equal("kein_modul", fehler);
    }

    [Fact]
    public async Task Verbinden_scheitert_an_App_Passwort_Cloud_Passwort_und_fehlendem_Cloud_Tresor()
    {
        var g = Neu(E("Bank"));
        Assert.Equal((false, "anmeldung", 0), await g.C.Verbinden(server.Adresse, "carl", "falsch", "carl-wolke"));
        Assert.Equal((false, "passwort", 0), await g.C.Verbinden(server.Adresse, "carl", "carl-konto", "falsch"));
        Assert.Equal((false, "kein_tresor", 0), await g.C.Verbinden(server.Adresse, "nora", "nora-konto", "egal"));
        Assert.Equal((false, "hochladen: 500", 0), await g.C.Verbinden(server.Adresse, "ida", "ida-konto", "ida-wolke"));
        // Der lokale Tresor bleibt, wie er war.
        Assert.False(g.C.Verbunden);
        Assert.Null(g.T.Cloud);
        Assert.Equal("Bank", Assert.Single(g.T.Alle()).Klartext["name"]!.ToString());
        Assert.True(new Tresor(g.Ordner).Entsperren("lokal-passwort"));
    }

    [Fact]
    public async Task Verbinden_laedt_die_lokalen_Eintraege_einmal_und_ohne_Doppelte_hoch()
    {
        // Post gibt es in der Cloud schon (andere Schreibweise der Adresse), Neu lokal zweimal.
        var post = (JsonObject)CloudServer.Post.DeepClone();
        post["url"] = "post.example";
        var a = Neu(post, E("Neu"), E("Neu"));
        var (ok, fehler, hoch) = await a.C.Verbinden(server.Adresse, "carl", "carl-konto", "carl-wolke");
        Assert.True(ok, fehler);
        Assert.Equal(1, hoch);
        Assert.Equal(new[] { "Neu", "Post" }, a.T.Alle().Select(x => (string)x.Klartext["name"]!).Order());

        // Ein zweites Geraet mit denselben Eintraegen laedt nichts mehr hoch.
        var b = Neu(E("Neu"), (JsonObject)CloudServer.Post.DeepClone());
        Assert.Equal((true, "", 0), await b.C.Verbinden(server.Adresse, "carl", "carl-konto", "carl-wolke"));
        Assert.Equal(2, b.T.Alle().Count());
    }

    [Fact]
    public async Task Zwei_Geraete_gleichen_in_beide_Richtungen_ab()
    {
        var a = await Verbunden("sven");
        var b = await Verbunden("sven");
        var id = a.T.Speichern(E("Mail", "eins"));
        Assert.Equal((1, 0), await Abgleich(a));
        Assert.Equal((0, 1), await Abgleich(b));
        Assert.Equal("eins", Feld(b, id, "passwort"));

        b.T.Speichern(E("Mail", "zwei"), id);
        var neu = b.T.Speichern(E("Forum"));
        Assert.Equal((2, 0), await Abgleich(b));
        Assert.Equal((0, 2), await Abgleich(a));
        Assert.Equal("zwei", Feld(a, id, "passwort"));
        Assert.Equal("Forum", Feld(a, neu, "name"));
        Assert.Equal((0, 0), await Abgleich(b));
    }

    [Fact]
    public async Task Bei_einem_Konflikt_gewinnt_die_neuere_Fassung()
    {
        var a = await Verbunden("kurt", E("Shop", "anfang"));
        var b = await Verbunden("kurt");
        var id = b.T.Alle().Single().Id;

        // b aendert zuerst, a spaeter und gleicht vorher ab: a gewinnt (409, Server neuer).
        b.T.Speichern(E("Shop", "b-alt"), id);
        await Task.Delay(1100);
        a.T.Speichern(E("Shop", "a-neu"), id);
        await Abgleich(a);
        Assert.Equal((0, 1), await Abgleich(b));
        Assert.Equal("a-neu", Feld(b, id, "passwort"));

        // Jetzt ist b die neuere Fassung: sie geht mit der Rev des Servers noch einmal hinauf.
        a.T.Speichern(E("Shop", "a-zwei"), id);
        await Abgleich(a);
        b.T.Speichern(E("Shop", "b-neu"), id);
        Assert.Equal((1, 0), await Abgleich(b));
        await Abgleich(a);
        Assert.Equal("b-neu", Feld(a, id, "passwort"));
    }

    [Fact]
    public async Task Papierkorb_Wiederherstellen_und_Endgueltig_erreichen_das_andere_Geraet()
    {
        var a = await Verbunden("tina", E("Alt"));
        var b = await Verbunden("tina");
        var id = a.T.Alle().Single().Id;

        a.T.InPapierkorb(id);
        await Abgleich(a);
        await Abgleich(b);
        Assert.NotNull(Kurz(b, id)!.Papierkorb);
        Assert.Empty(b.T.Alle());

        a.T.AusPapierkorb(id);
        await Abgleich(a);
        await Abgleich(b);
        Assert.Null(Kurz(b, id)!.Papierkorb);
        Assert.Equal("Alt", Feld(b, id, "name"));

        // Endgueltig geloescht: beim anderen Geraet landet er im Papierkorb, leeren loescht ihn dort.
        a.T.Endgueltig(id);
        await Abgleich(a);
        Assert.Empty(a.T.Roh);
        await Abgleich(b);
        Assert.NotNull(Kurz(b, id)!.Papierkorb);
        b.T.PapierkorbLeeren();
        await Abgleich(b);
        Assert.Empty(b.T.Roh);
        await Abgleich(a);
        Assert.Empty(a.T.Roh);
    }

    [Fact]
    public async Task Geteilte_Eintraege_lesen_und_wo_erlaubt_aendern()
    {
        var r = await Verbunden("rita");
        var schreiben = server.Freigaben.Single(f => f.Value == "schreiben").Key;
        var lesen = server.Freigaben.Single(f => f.Value == "lesen").Key;
        Assert.Equal("Geteilt-lesen", Feld(r, lesen, "name"));
        Assert.True((bool)r.T.Holen(lesen)!["_geteilt"]!);
        Assert.Equal(new[] { ("lesen", true), ("schreiben", true) },
            r.T.Liste().Select(k => (k.Recht, k.Geteilt)).Order());

        Assert.False(r.T.GeteiltAendern(lesen, new JsonObject { ["passwort"] = "nein" }, out var fehler));
        Assert.Equal("rechte", fehler);
        Assert.True(r.T.GeteiltAendern(schreiben, new JsonObject { ["passwort"] = "neu" }, out _));
        await Abgleich(r);
        Assert.Equal(("neu", "Geteilt-schreiben"), (Feld(r, schreiben, "passwort"), Feld(r, schreiben, "name")));

        // Der Besitzer sieht die Aenderung in seinem eigenen Eintrag.
        var o = await Verbunden("olaf");
        Assert.Equal("neu", Feld(o, schreiben, "passwort"));
        Assert.Equal("alt", Feld(o, lesen, "passwort"));
    }

    [Fact]
    public async Task Nach_dem_Trennen_bleiben_die_eigenen_Eintraege_unter_dem_Cloud_Passwort()
    {
        var a = await Verbunden("dora", E("Bank"));
        Assert.Equal(2, a.T.Alle().Count());   // Bank und der mit dora geteilte Eintrag
        a.C.Trennen();

        Assert.False(a.C.Verbunden);
        Assert.Null(a.T.Cloud);
        Assert.Equal("Bank", (string?)Assert.Single(a.T.Alle()).Klartext["name"]);
        var roh = Assert.Single(a.T.Roh.OfType<JsonObject>());
        Assert.Equal((0L, false), ((long)roh["rev"]!, (bool)roh["lokal"]!));
        Assert.Equal((false, "aus", 0, 0), await a.C.Abgleichen());

        var neu = new Tresor(a.Ordner);
        Assert.False(neu.Entsperren("lokal-passwort"));
        Assert.True(neu.Entsperren("dora-wolke"));
        Assert.Single(neu.Alle());
        // Die Cloud selbst bleibt unberuehrt.
        var b = await Verbunden("dora");
        Assert.Contains(b.T.Alle(), x => (string?)x.Klartext["name"] == "Bank");
    }

    [Fact]
    public async Task Ein_geaendertes_Passwort_geht_beim_Abgleich_hoch_und_erreicht_das_andere_Geraet()
    {
        var a = await Verbunden("hans", E("Bank"));
        var b = await Verbunden("hans");
        Assert.True(a.T.PasswortAendern("hans-wolke", "hans-neu"));
        await Abgleich(a);
        Assert.False(new Tresor(a.Ordner).Entsperren("hans-wolke"));
        Assert.True(new Tresor(a.Ordner).Entsperren("hans-neu"));

        await Abgleich(b);
        var nachher = new Tresor(b.Ordner);
        Assert.True(nachher.Entsperren("hans-neu"));
        Assert.Contains(nachher.Alle(), x => (string?)x.Klartext["name"] == "Bank");
    }

    [Fact]
    public async Task Gesperrt_gleich_nach_dem_Verbinden_holt_der_naechste_Abgleich_alles()
    {
        var g = Neu(E("Konto"));
        // Sperrt den Tresor, sobald er unter dem Cloud-Schluessel offen ist (wie die Auto-Sperre).
        var gesperrt = false;
        g.T.Geaendert += () => { if (!gesperrt && g.T.Cloud != null && g.T.Offen) { gesperrt = true; g.T.Sperren(); } };
        Assert.Equal((true, "", 1), await g.C.Verbinden(server.Adresse, "paul", "paul-konto", "paul-wolke"));
        Assert.False(g.T.Offen);

        Assert.True(g.T.Entsperren("paul-wolke"));
        Assert.Equal((0, 1), await Abgleich(g));
        Assert.Equal("Konto", (string?)Assert.Single(g.T.Alle()).Klartext["name"]);
    }
}
