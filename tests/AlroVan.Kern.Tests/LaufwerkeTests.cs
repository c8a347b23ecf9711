/*
 * Runs Laufwerke against TestLaufwerke, with entries saved to laufwerke.dat in a fresh folder.
 * Pruefen walks the active entries, connects those whose letter is not mapped and returns
 * (connected, checked). The recorded Aufrufe show the exact order of credential writes, connects
 * and disconnects. Codes queued in TestLaufwerke choose which recovery path Laufwerke takes.
 */
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class LaufwerkeTests
{
    /// <summary>
    /// This is the record a connect of Z: to the share starts with; the user name follows the final
    /// space.
    /// </summary>
    const string Verbinden = @"verbinden Z: \\srv\daten ";

    /// <summary>
    /// Entries made here have no user, so the connect record ends right after that space.
    /// </summary>
    static (Laufwerke, TestLaufwerke) Neu(params int[] codes)
    {
        var sys = new TestLaufwerke();
        foreach (var c in codes) sys.Codes.Enqueue(c);
        var lw = new Laufwerke(Hilfe.Ordner(), sys);
        lw.Speichern(new JsonObject { ["name"] = "Daten", ["buchstabe"] = "Z", ["pfad"] = @"\\srv\daten" });
        return (lw, sys);
    }

    [Fact]
    public void Vorhandene_nennt_nur_die_noch_nicht_hinterlegten()
    {
        var sys = new TestLaufwerke();
        sys.Verbindungen["Z:"] = @"\\srv\daten";
        sys.Verbindungen["Y:"] = @"\\srv\bilder";
        var lw = new Laufwerke(Hilfe.Ordner(), sys);
        // A lower-case letter without a colon and a path in other case still match the mapped Z:,
        // so only Y: remains.
        lw.Speichern(new JsonObject { ["buchstabe"] = "z", ["pfad"] = @"\\SRV\daten" });
        Assert.Equal([("Y:", @"\\srv\bilder")], lw.Vorhandene());
    }

    [Fact]
    public async Task Gespeichert_ohne_Passwort_in_der_Uebersicht_und_neu_verbunden()
    {
        var o = Hilfe.Ordner();
        var sys = new TestLaufwerke();
        // The untidy letter "z:\", the forward-slash path with a trailing slash and the padded
        // user come back in the overview as "Z:", a backslash path and a trimmed user.
        var id = new Laufwerke(o, sys).Speichern(new JsonObject
        {
            ["name"] = "Daten", ["buchstabe"] = @"z:\", ["pfad"] = "//srv/daten/", ["benutzer"] = " anna ", ["passwort"] = "geheim-7",
        });
        // The password must not appear as plain text in the file.
        Assert.DoesNotContain("geheim-7", File.ReadAllText(Path.Combine(o, "laufwerke.dat")));
        // Eine gerade gesperrte Datei ist keine leere Liste.
        using (new FileStream(Path.Combine(o, "laufwerke.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => new Laufwerke(o, sys));
        var lw = new Laufwerke(o, sys);
        // Ein leeres Passwortfeld aendert das Passwort nicht.
        lw.Speichern(new JsonObject { ["id"] = id, ["name"] = "Daten", ["buchstabe"] = "Z:", ["pfad"] = @"\\srv\daten", ["benutzer"] = "anna", ["passwort"] = "" });
        var u = Assert.Single(lw.Uebersicht())!.AsObject();
        Assert.Equal(("Z:", @"\\srv\daten", "anna", true), ((string?)u["buchstabe"], (string?)u["pfad"], (string?)u["benutzer"], (bool)u["hatPasswort"]!));
        Assert.False(u.ContainsKey("passwort"));

        // Z: is not mapped yet, so credentials for host srv are written first and then the connect
        // follows.
        Assert.Equal((1, 1), await lw.Pruefen());
        Assert.Equal(["anmeldung srv anna", Verbinden + "anna"], sys.Aufrufe);
        u = lw.Uebersicht()[0]!.AsObject();
        Assert.Equal(("neu-verbunden", 1), ((string?)u["status"], (int)u["neuVerbunden"]!));
        // The second run finds Z: mapped and makes no new calls. The status turns from
        // neu-verbunden to verbunden, and only one log line is written.
        Assert.Equal((1, 1), await lw.Pruefen());
        Assert.Equal(2, sys.Aufrufe.Count);
        Assert.Equal("verbunden", (string?)lw.Uebersicht()[0]!["status"]);
        Assert.EndsWith(@"Daten: neu verbunden (Z:\)", Assert.Single(lw.ProtokollLesen()));
    }

    [Fact]
    public async Task Code_1219_trennt_alle_Verbindungen_zum_Server()
    {
        // The first connect returns the queued code. Every connection to the same server is then
        // dropped, whatever its case: letter, letterless and IPC$. The other server's X: is kept,
        // and the connect is retried once.
        var (lw, sys) = Neu(1219);
        sys.Verbindungen["Y:"] = @"\\SRV\bilder";
        sys.Verbindungen[@"\\srv\alt"] = @"\\srv\alt";
        sys.Verbindungen["X:"] = @"\\andere\x";
        Assert.Equal((1, 1), await lw.Pruefen());
        Assert.Equal([Verbinden, "trennen Y:", @"trennen \\srv\alt", @"trennen \\srv\IPC$", Verbinden], sys.Aufrufe);
        Assert.Equal(["X:", "Z:"], sys.Verbindungen.Keys.Order());
    }

    [Fact]
    public async Task Code_85_gibt_den_Buchstaben_frei()
    {
        var (lw, sys) = Neu(85);
        Assert.Equal((1, 1), await lw.Pruefen());
        // With this code only Z: itself is disconnected before the retry.
        Assert.Equal([Verbinden, "trennen Z:", Verbinden], sys.Aufrufe);
    }

    [Fact]
    public async Task Fehler_stehen_im_Status_und_im_Protokoll()
    {
        var (lw, sys) = Neu(1326);
        Assert.Equal((0, 1), await lw.Pruefen());
        var u = lw.Uebersicht()[0]!;
        Assert.Equal(("fehler", "Benutzername oder Passwort falsch (1326)"), ((string?)u["status"], (string?)u["meldung"]));
        sys.Antwortet = false;
        // This time the connect succeeds, but Erreichbar answers false. The log lists the newest
        // line first.
        Assert.Equal((0, 1), await lw.Pruefen((string)u["id"]!));
        var log = lw.ProtokollLesen();
        Assert.EndsWith("Daten: verbunden, aber nicht lesbar (Code 0)", log[0]);
        Assert.EndsWith("Daten: Benutzername oder Passwort falsch (Code 1326)", log[1]);
    }

    [Fact]
    public async Task Aus_wird_nicht_geprueft_und_Entfernen_trennt_auf_Wunsch()
    {
        var (lw, sys) = Neu();
        var z = (string)lw.Uebersicht()[0]!["id"]!;
        var ohne = lw.Speichern(new JsonObject { ["pfad"] = @"\\srv\ohne" });
        lw.Aktiv(z, false);
        // Ohne Buchstaben zaehlt die erreichbare Freigabe als verbunden.
        Assert.Equal((1, 1), await lw.Pruefen());
        lw.Entfernen(z, trennen: true);
        lw.Entfernen(ohne, trennen: false);
        // Only the removal with trennen true disconnects; the letterless entry is removed without
        // a system call.
        Assert.Equal(["trennen Z:"], sys.Aufrufe);
        Assert.Equal(0, lw.Anzahl);
    }
}
