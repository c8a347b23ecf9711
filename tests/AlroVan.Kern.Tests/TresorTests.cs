/*
 * Tests the vault file: creating, locking and unlocking it, recovery codes, password changes,
 * entries with password history, the trash, and backups that can be written, checked, restored and
 * merged. TresorVorlage runs the costly creation once per test class and keeps the file path and
 * the derived key. Kopie copies that file into a new folder and opens it with the key, so each
 * test starts from the same empty, open vault. A new Tresor on the same folder then shows what was
 * really written to disk.
 */
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

/// Legt je Testklasse einmal einen Tresor an (PBKDF2 ist teuer); jeder Test bekommt eine offene Kopie in einem eigenen Datenordner.
public sealed class TresorVorlage
{
    public const string Passwort = "richtig-lang-1";
    /// <summary>
    /// Recovery code issued when the template vault was created. Tests use it against their copies.
    /// </summary>
    public readonly string Wiedercode;
    private readonly string datei;
    /// <summary>
    /// Kept so copies open with the key directly and skip the password derivation.
    /// </summary>
    private readonly byte[] schluessel;

    public TresorVorlage()
    {
        var t = new Tresor(Hilfe.Ordner());
        Wiedercode = t.Anlegen(Passwort);
        schluessel = t.SchluesselKopie();
        datei = t.Datei;
    }

    public Tresor Kopie(out string ordner)
    {
        ordner = Hilfe.Ordner();
        // Tresor(ordner) looks for the vault under this file name.
        File.Copy(datei, Path.Combine(ordner, "tresor.glxpw"));
        var t = new Tresor(ordner);
        // The clone gives each copy its own array, so whatever the vault does with the key never
        // touches the fixture's copy.
        t.Oeffnen((byte[])schluessel.Clone());
        return t;
    }
}

public class TresorTests(TresorVorlage v) : IClassFixture<TresorVorlage>
{
    const string Pw = TresorVorlage.Passwort;

    /// <summary>
    /// Finds the raw entry node by id so a test can set fields such as the trash timestamp
    /// directly.
    /// </summary>
    static JsonObject Roh(Tresor t, string id) => t.Roh.OfType<JsonObject>().Single(n => (string?)n["id"] == id);

    [Fact]
    public void Anlegen_Sperren_Entsperren()
    {
        // Five groups of five, then a single character, drawn from A–Z and 2–9 without I, O, 0 and
        // 1.
        Assert.Matches("^([A-HJ-NP-Z2-9]{5}-){5}[A-HJ-NP-Z2-9]$", v.Wiedercode);
        var t = v.Kopie(out var o);
        var id = t.Speichern(new JsonObject { ["name"] = "Bank", ["passwort"] = "geheim-1" });
        // The stored file never holds an entry password in plain text.
        Assert.DoesNotContain("geheim-1", File.ReadAllText(t.Datei));
        t.Sperren();
        Assert.Null(t.Holen(id));
        Assert.Throws<InvalidOperationException>(() => t.Speichern(new JsonObject()));
        Assert.False(t.Entsperren("falsches-passwort"));
        Assert.False(t.Offen);
        // Eine gerade gesperrte Datei ist nicht kaputt: kein leerer Tresor an ihrer Stelle.
        using (new FileStream(t.Datei, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => new Tresor(o));
        var neu = new Tresor(o);
        Assert.True(neu.Entsperren(Pw));
        Assert.Equal("geheim-1", (string?)neu.Holen(id)!["passwort"]);
        Assert.Throws<ArgumentException>(() => new Tresor(Hilfe.Ordner()).Anlegen("kurz"));
        // A folder without a vault file cannot be unlocked.
        Assert.False(new Tresor(Hilfe.Ordner()).Entsperren(Pw));
    }

    [Fact]
    public void Wiedercode_setzt_ein_neues_Passwort()
    {
        var t = v.Kopie(out var o);
        t.Sperren();
        Assert.False(t.MitWiedercode("AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F", "neues-passwort"));
        // Klein geschrieben, mit Leerzeichen statt Strichen
        Assert.True(t.MitWiedercode(" " + v.Wiedercode.Replace('-', ' ').ToLowerInvariant(), "neues-passwort"));
        Assert.True(t.Offen);
        var neu = new Tresor(o);
        Assert.False(neu.PasswortPruefen(Pw));
        Assert.True(neu.PasswortPruefen("neues-passwort"));
    }

    [Fact]
    public void Neuer_Wiedercode_macht_den_alten_ungueltig()
    {
        var t = v.Kopie(out var o);
        // A wrong password gets no new code.
        Assert.Null(t.NeuerWiedercode("falsches-passwort"));
        var code = t.NeuerWiedercode(Pw)!;
        var neu = new Tresor(o);
        Assert.False(neu.MitWiedercode(v.Wiedercode, "neues-passwort"));
        Assert.True(neu.MitWiedercode(code, "neues-passwort"));
    }

    [Fact]
    public void Passwort_aendern()
    {
        var t = v.Kopie(out var o);
        Assert.False(t.PasswortAendern("falsches-passwort", "neues-passwort"));
        Assert.True(t.PasswortAendern(Pw, "neues-passwort"));
        var neu = new Tresor(o);
        Assert.False(neu.Entsperren(Pw));
        Assert.True(neu.Entsperren("neues-passwort"));
        // Der Wiedercode bleibt gueltig; vor dem Wechsel wurde gesichert.
        Assert.True(neu.MitWiedercode(v.Wiedercode, "drittes-passwort"));
        // Exactly one backup named vor-passwort-* is written before the change.
        Assert.Single(Directory.GetFiles(neu.SicherungsOrdner, "vor-passwort-*"));
    }

    [Fact]
    public void Eintrag_speichern_bearbeiten_auflisten_holen()
    {
        var t = v.Kopie(out _);
        var id = t.Speichern(new JsonObject
        {
            ["name"] = "Mail", ["benutzer"] = "anna", ["passwort"] = "alt-1", ["totp"] = "JBFHX9CSUMMI2IFV", ["_entwurf"] = true,
        });
        // Editing merges: benutzer stays although it was not passed, and the old password moves to
        // the history together with the user it had.
        t.Speichern(new JsonObject { ["name"] = "Mail", ["passwort"] = "neu-2" }, id);
        var e = t.Holen(id)!;
        Assert.Equal(("anna", "neu-2"), ((string?)e["benutzer"], (string?)e["passwort"]));
        Assert.False(e.ContainsKey("_entwurf"));
        Assert.Equal(("alt-1", "anna"), ((string?)e["verlauf"]![0]!["passwort"], (string?)e["verlauf"]![0]!["benutzer"]));
        var k = Assert.Single(t.Liste());
        // An entry without "art" is listed as "login". Totp is true because a secret is set.
        Assert.Equal((id, "login", "Mail", "anna", true), (k.Id, k.Art, k.Name, k.Benutzer, k.Totp));
        Assert.Equal(id, Assert.Single(t.Alle()).Id);
    }

    [Fact]
    public void Verlauf_nur_bei_neuem_Passwort_und_hoechstens_zwanzig()
    {
        var t = v.Kopie(out _);
        var id = t.Speichern(new JsonObject { ["passwort"] = "p0" });
        // Saving the same password again adds no history entry.
        t.Speichern(new JsonObject { ["passwort"] = "p0", ["notiz"] = "x" }, id);
        Assert.Null(t.Holen(id)!["verlauf"]);
        for (int i = 1; i <= 22; i++) t.Speichern(new JsonObject { ["passwort"] = "p" + i }, id);
        var verlauf = t.Holen(id)!["verlauf"]!.AsArray();
        Assert.Equal(20, verlauf.Count);
        // 22 changes keep the 20 newest old passwords, newest first: p21 comes first and p2 last,
        // while p0 and p1 are dropped.
        Assert.Equal(("p21", "p2"), ((string?)verlauf[0]!["passwort"], (string?)verlauf[19]!["passwort"]));
    }

    [Fact]
    public void Papierkorb_wiederherstellen_endgueltig_leeren()
    {
        var t = v.Kopie(out _);
        var a = t.Speichern(new JsonObject { ["name"] = "A" });
        var b = t.Speichern(new JsonObject { ["name"] = "B" });
        t.InPapierkorb(a);
        Assert.Equal(b, Assert.Single(t.Liste()).Id);
        // Liste(true) includes trashed entries and carries their trash timestamp. Alle never
        // includes them.
        Assert.NotNull(Assert.Single(t.Liste(true), k => k.Id == a).Papierkorb);
        Assert.DoesNotContain(t.Alle(), x => x.Id == a);
        t.AusPapierkorb(a);
        Assert.Equal(2, t.Liste().Count);
        t.Endgueltig(a);
        Assert.Null(t.Holen(a));
        t.InPapierkorb(b);
        // PapierkorbLeeren returns how many entries it removed.
        Assert.Equal(1, t.PapierkorbLeeren());
        Assert.Empty(t.Liste(true));
        Assert.Empty(t.Roh);
    }

    [Fact]
    public void Aufraeumen_loescht_erst_nach_dreissig_Tagen()
    {
        var t = v.Kopie(out _);
        var alt = t.Speichern(new JsonObject { ["name"] = "alt" });
        var jung = t.Speichern(new JsonObject { ["name"] = "jung" });
        // Trash timestamps are in seconds. 31 days ago is past the limit and 29 days is not.
        Roh(t, alt)["papierkorb"] = Zeit.Jetzt - 31 * 86400L;
        Roh(t, jung)["papierkorb"] = Zeit.Jetzt - 29 * 86400L;
        t.PapierkorbAufraeumen();
        Assert.Equal(jung, Assert.Single(t.Liste(true)).Id);
    }

    [Fact]
    public void Sicherung_schreiben_pruefen_einspielen()
    {
        var andere = new Tresor(Hilfe.Ordner());
        andere.Anlegen("anderes-passwort");
        andere.Speichern(new JsonObject { ["name"] = "aus der Sicherung" });
        var datei = andere.SicherungNach(Hilfe.Ordner());
        // The result is (valid, entry count, error code), with an empty code on success.
        Assert.Equal((true, 1, ""), Tresor.SicherungPruefen(datei, "anderes-passwort"));
        var t = v.Kopie(out var o);
        var hier = t.Speichern(new JsonObject { ["name"] = "hier" });
        Assert.True(t.SicherungEinspielen(datei, "anderes-passwort"));
        Assert.Equal("aus der Sicherung", Assert.Single(t.Liste()).Name);
        // Restoring replaces all entries and also brings over the backup's password.
        Assert.Null(t.Holen(hier));
        // Ab jetzt gilt das Passwort der Sicherung.
        Assert.True(new Tresor(o).PasswortPruefen("anderes-passwort"));
    }

    [Fact]
    public void Sicherung_pruefen_nennt_den_Fehler()
    {
        var t = v.Kopie(out var o);
        var datei = t.SicherungNach(o);
        // The error codes are "passwort" for a wrong password, "keine_sicherung" for JSON that is
        // not a backup, and "datei" for unreadable content.
        Assert.Equal((false, 0, "passwort"), Tresor.SicherungPruefen(datei, "falsches-passwort"));
        Assert.False(t.SicherungEinspielen(datei, "falsches-passwort"));
        File.WriteAllText(datei, "{\"eintraege\":[]}");
        Assert.Equal((false, 0, "keine_sicherung"), Tresor.SicherungPruefen(datei, Pw));
        File.WriteAllText(datei, "kein json");
        Assert.Equal((false, 0, "datei"), Tresor.SicherungPruefen(datei, Pw));
    }

    [Fact]
    public void Zusammenfuehren_zaehlt_doppelte()
    {
        var quelle = v.Kopie(out var o);
        quelle.Speichern(new JsonObject { ["name"] = "Shop", ["url"] = "https://www.Shop.example/login", ["benutzer"] = "Anna", ["passwort"] = "p1" });
        quelle.Speichern(new JsonObject { ["name"] = "Neu", ["passwort"] = "p2" });
        // A trashed entry is not taken over by the merge.
        quelle.InPapierkorb(quelle.Speichern(new JsonObject { ["name"] = "Weg" }));
        var datei = quelle.SicherungNach(Path.Combine(o, "ziel"));
        var t = v.Kopie(out _);
        t.Speichern(new JsonObject { ["name"] = "Laden", ["url"] = "shop.example", ["benutzer"] = "anna", ["passwort"] = "p1" });
        Assert.Equal((1, 1), t.SicherungZusammenfuehren(datei, Pw));
        Assert.Equal(["Laden", "Neu"], t.Liste().Select(k => k.Name).Order());
    }
}
