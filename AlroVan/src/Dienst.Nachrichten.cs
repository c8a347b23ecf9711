using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlroVan.Kern;

namespace AlroVan;

/// <summary>Die Nachrichten der Seite: eine je Aufgabe, dazu die Helfer, die sie brauchen.</summary>
internal sealed partial class Dienst
{
    /// <summary>
    /// Für Antworten und Ereignisse. Ein Tupel würde zu {}; Tupel gehen deshalb als benannte Objekte hinaus.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly Dictionary<string, (string De, string En)> ArtNamen = new()
    {
        ["login"] = ("Anmeldung", "Login"),
        ["notiz"] = ("Notiz", "Note"),
        ["karte"] = ("Karte", "Card"),
        ["person"] = ("Person", "Identity"),
    };

    /// Die Richtlinien der Chromium-Browser unter HKCU, in denen der Passwortspeicher abgeschaltet wird.
    private static readonly (string Name, string Ordner)[] BrowserRichtlinien =
    [
        ("Chrome", @"Software\Policies\Google\Chrome"),
        ("Edge", @"Software\Policies\Microsoft\Edge"),
        ("Brave", @"Software\Policies\BraveSoftware\Brave"),
    ];

    /// Die Einstellungen, die die Seite setzen darf; die anderen schreibt das Programm selbst.
    private static readonly string[] EinstSchluessel =
    [
        "sprache", "sperrenNach", "sperrenBeiWindowsSperre", "sperrenBeimSchliessen", "ablageSekunden",
        "erkennung", "erkennungGesperrt", "erkennungAusnahmen", "autotypeFolge", "autotypeTaste", "autotypeAn",
        "schnellTaste", "schnellAn", "waechterAn", "waechterSekunden", "lwMeldung", "cloudMinuten", "wacheMinuten",
        "sicherungAuto", "sicherungAnzahl", "fensterBeimStart",
    ];

    private async Task<object?> Ausfuehren(string m, JsonObject p)
    {
        switch (m)
        {
            // ---- Start
            case "start":
                return new
                {
                    eingerichtet = Tresor.Eingerichtet, offen = Tresor.Offen, lizenz = LizenzInfo(), einst = Einst.Lesen(),
                    pin = Schnell.PinAktiv, pinLaenge = Schnell.PinLaenge, hello = Schnell.HelloAktiv, zweitfaktor = Zweit.Aktiv,
                    cloud = CloudInfo(), autostart = Autostart.An, browserSchutz = BrowserSchutzAn(), version = Kern.Programm.Version,
                };

            // ---- Tresor
            case "tresor.anlegen":
            {
                var code = Tresor.Anlegen(S(p, "passwort"));
                NachEntsperren();
                return new { code };
            }
            case "tresor.entsperren":
            {
                var pw = S(p, "passwort");
                // Mit zweitem Faktor erst das Passwort, dann den Code: ein Code gilt nur einmal.
                if (Zweit.Aktiv)
                {
                    if (!Tresor.PasswortPruefen(pw)) return new { ok = false, fehler = "passwort" };
                    if (!Zweit.Pruefen(S(p, "code"))) return new { ok = false, fehler = "code" };
                }
                if (!Tresor.Entsperren(pw)) return new { ok = false, fehler = "passwort" };
                NachEntsperren();
                return new { ok = true, fehler = "" };
            }
            case "tresor.pin":
            {
                var (roh, rest) = Schnell.PinPruefen(S(p, "pin"));
                if (roh == null) return new { ok = false, rest, pin = Schnell.PinAktiv };
                Tresor.Oeffnen(roh);
                NachEntsperren();
                return new { ok = true, rest, pin = true };
            }
            case "tresor.hello":
            {
                // Von selbst fragt Hello nur, wenn das Fenster vorne steht und eben aktiviert wurde.
                bool auto = B(p, "auto"), vorne = host.Vorne, frisch = DateTime.UtcNow - host.ZuletztAktiviert < TimeSpan.FromSeconds(3);
                bool darf = !auto || (vorne && frisch);
                HelloProtokoll(auto, vorne, frisch, darf);
                if (!darf || !Schnell.HelloAktiv) return new { ok = false, fehler = "wartet" };
                if (!await HelloBestaetigen(En ? "Unlock LANVEDOR Passwortmanager" : "LANVEDOR Passwortmanager entsperren"))
                    return new { ok = false, fehler = "abgelehnt" };
                var roh = Schnell.HelloSchluessel();
                if (roh == null) return new { ok = false, fehler = "schluessel" };
                Tresor.Oeffnen(roh);
                NachEntsperren();
                return new { ok = true, fehler = "" };
            }
            case "tresor.wiedercode":
            {
                if (!Tresor.MitWiedercode(S(p, "code"), S(p, "passwort"))) return new { ok = false };
                NachEntsperren();
                return new { ok = true };
            }
            case "tresor.sperren":
                Sperren();
                return null;
            case "tresor.passwort":
                Offen();
                return new { ok = Tresor.PasswortAendern(S(p, "alt"), S(p, "neu")) };
            case "tresor.neuerWiedercode":
                Offen();
                return new { code = Tresor.NeuerWiedercode(S(p, "passwort")) };

            // ---- Einträge
            case "eintraege":
                Offen();
                return new { liste = Tresor.Liste(), papierkorb = Tresor.Liste(true).Where(k => k.Papierkorb != null) };
            case "eintrag":
                Offen();
                return Tresor.Holen(S(p, "id")) ?? throw new InvalidOperationException("nicht_gefunden");
            case "eintrag.speichern":
            {
                Offen();
                var e = p["eintrag"] as JsonObject ?? throw new ArgumentException("eintrag");
                return new { id = EintragSpeichern(S(p, "id"), (JsonObject)e.DeepClone()) };
            }
            case "eintrag.papierkorb":
                Offen(); Tresor.InPapierkorb(S(p, "id")); CloudBald();
                return null;
            case "eintrag.wiederherstellen":
                Offen(); Tresor.AusPapierkorb(S(p, "id")); CloudBald();
                return null;
            case "eintrag.loeschen":
                Offen(); Tresor.Endgueltig(S(p, "id")); CloudBald();
                return null;
            case "papierkorb.leeren":
            {
                Offen();
                var anzahl = Tresor.PapierkorbLeeren();
                CloudBald();
                return new { anzahl };
            }
            case "eintrag.kopieren":
            {
                Offen();
                var e = Tresor.Holen(S(p, "id")) ?? throw new InvalidOperationException("nicht_gefunden");
                var feld = S(p, "feld");
                // Eigene Felder kommen mit ihrer Nummer in "felder".
                var text = feld == "totp" ? TotpCode(e)
                    : feld == "felder" ? (string?)(e["felder"] as JsonArray)?[I(p, "index")]?["wert"] ?? ""
                    : e[feld] is JsonValue v ? v.ToString() : "";
                Kopieren(text);
                return new { sekunden = Einst.Zahl("ablageSekunden", 20) };
            }
            case "eintrag.totp":
            {
                Offen();
                // Ein mitgegebenes Geheimnis (noch nicht gespeichert) geht vor.
                var s = S(p, "totp") is { Length: > 0 } t ? t : (string?)Tresor.Holen(S(p, "id"))?["totp"] ?? "";
                var (code, rest, periode) = Krypto.Totp(s);
                return new { code, rest, periode };
            }
            case "eintrag.oeffnen":
            {
                Offen();
                var url = (string?)Tresor.Holen(S(p, "id"))?["url"] ?? "";
                host.Oeffnen(url.Contains("://") || url.StartsWith(@"\\") ? url : "https://" + url);
                return null;
            }
            case "eintrag.tippen":
            {
                Darf(); Offen();
                var fenster = LetztesFremdes;
                if (fenster == IntPtr.Zero) throw new InvalidOperationException("kein_fenster");
                var id = S(p, "id");
                _ = Task.Run(() => Tippe(fenster, id));
                return null;
            }
            case "schnellsuche.wahl":
            {
                Darf(); Offen();
                var fenster = schnellFenster; schnellFenster = IntPtr.Zero;
                if (fenster == IntPtr.Zero) throw new InvalidOperationException("kein_fenster");
                host.Verstecken();
                var id = S(p, "id");
                _ = Task.Run(() => Tippe(fenster, id));
                return null;
            }

            // ---- Generator
            case "generator":
            {
                var pw = S(p, "art") == "woerter"
                    ? Krypto.WortPasswort(I(p, "anzahl", 5), S(p, "trenner", "-"), B(p, "gross", true), B(p, "ziffer", true))
                    : Krypto.Passwort(I(p, "laenge", 20), B(p, "gross", true), B(p, "klein", true), B(p, "ziffern", true), B(p, "zeichen", true), B(p, "aehnlicheMeiden", true));
                var (stufe, bit) = Krypto.Staerke(pw);
                return new { passwort = pw, stufe, bit };
            }
            case "staerke":
            {
                var (stufe, bit) = Krypto.Staerke(S(p, "passwort"));
                return new { stufe, bit };
            }

            // ---- Sicherheit
            case "sicherheit":
                Offen();
                return Sicherheitscheck();
            case "lecks":
                Offen();
                return await Lecks();

            // ---- Anhänge
            case "anhang.hinzufuegen":
            {
                Offen();
                var id = S(p, "id");
                var e = Tresor.Holen(id) ?? throw new InvalidOperationException("nicht_gefunden");
                var pfad = await host.DateiWaehlen((En ? "All files" : "Alle Dateien") + "|*.*");
                if (pfad == null) return null;
                if (new FileInfo(pfad).Length > Anhaenge.MaxBytes) throw new InvalidOperationException("anhang_gross");
                var inhalt = File.ReadAllBytes(pfad);
                var schluessel = Tresor.SchluesselKopie();
                try
                {
                    var aid = Anh.Speichern(schluessel, inhalt);
                    var liste = e["anhaenge"] as JsonArray ?? new JsonArray();
                    liste.Add(new JsonObject { ["id"] = aid, ["name"] = Path.GetFileName(pfad), ["groesse"] = inhalt.LongLength });
                    EintragSpeichern(id, new JsonObject { ["anhaenge"] = liste.DeepClone() });
                    return new { anhaenge = liste };
                }
                finally { Anhaenge.Wegwischen(inhalt); Anhaenge.Wegwischen(schluessel); }
            }
            case "anhang.speichern":
            {
                Offen();
                var a = Anhang(S(p, "id"), S(p, "aid"));
                var pfad = await host.SpeichernUnter((string?)a["name"] ?? "anhang", (En ? "Attachment" : "Anhang") + "|*" + Path.GetExtension((string?)a["name"] ?? ""));
                if (pfad == null) return null;
                var schluessel = Tresor.SchluesselKopie();
                var inhalt = Anh.Laden(schluessel, S(p, "aid"));
                try { File.WriteAllBytes(pfad, inhalt); }
                finally { Anhaenge.Wegwischen(inhalt); Anhaenge.Wegwischen(schluessel); }
                return new { pfad };
            }
            case "anhang.entfernen":
            {
                Offen();
                var id = S(p, "id"); var aid = S(p, "aid");
                var a = Anhang(id, aid);
                var liste = (JsonArray)a.Parent!;
                liste.Remove(a);
                EintragSpeichern(id, new JsonObject { ["anhaenge"] = liste.DeepClone() });
                Anh.Loeschen(aid);
                return new { anhaenge = liste };
            }

            // ---- Import
            case "import.datei":
            {
                Offen();
                var pfad = await host.DateiWaehlen("CSV, JSON, KeePass XML|*.csv;*.json;*.xml;*.txt");
                if (pfad == null) return null;
                var erg = Import.Datei(pfad);
                return Vorschau(erg.Eintraege, erg.Format, erg.Uebersprungen);
            }
            case "import.migration":
                Offen();
                return Vorschau(AuthMigration.Lesen(S(p, "text")), "Authenticator", 0);
            case "import.windows":
            {
                // Nur die lesbaren; mit "ziele" nur die genannten (etwa aus dem Ereignis "wache").
                Offen();
                var ziele = (p["ziele"] as JsonArray)?.Select(z => (string?)z).ToHashSet();
                var liste = new List<JsonObject>();
                foreach (var a in Anmeldeinfo.Liste().Where(a => a.PasswortLesbar && (ziele == null || ziele.Contains(a.Ziel))))
                    if (Anmeldeinfo.Passwort(a.Ziel, a.Typ) is { } pw)
                        liste.Add(new JsonObject { ["art"] = "login", ["name"] = WinName(a.Ziel), ["benutzer"] = a.Benutzer, ["passwort"] = pw, ["url"] = WinName(a.Ziel), ["ordner"] = "Windows" });
                return Vorschau(liste, "Windows", 0);
            }
            case "import.uebernehmen":
            {
                Offen();
                if (!importPuffer.Remove(S(p, "puffer"), out var liste)) throw new InvalidOperationException("nicht_gefunden");
                var (neu, doppelt) = Tresor.Hinzufuegen(liste);
                CloudBald();
                return new { neu, doppelt };
            }

            // ---- Export und PDF
            case "export":
            {
                Offen();
                var format = S(p, "format", "csv");
                var eintraege = Tresor.Alle().Select(x => x.Klartext).ToList();
                var (text, filter) = format switch
                {
                    "json" => (Import.JsonExport(eintraege), "JSON|*.json"),
                    "xml" => (Import.KeePassXmlExport(eintraege), "KeePass XML|*.xml"),
                    _ => (Import.CsvExport(eintraege), "CSV|*.csv"),
                };
                var pfad = await host.SpeichernUnter($"LANVEDOR-Passwortmanager-Export-{DateTime.Now:yyyy-MM-dd}.{(format is "json" or "xml" ? format : "csv")}", filter);
                if (pfad == null) return null;
                File.WriteAllText(pfad, text, new UTF8Encoding(false));
                return new { pfad, anzahl = eintraege.Count };
            }
            case "pdf":
            {
                var pfad = await host.SpeichernUnter(S(p, "name", "LANVEDOR-Passwortmanager") + ".pdf", "PDF|*.pdf");
                if (pfad == null) return null;
                return new { ok = await host.PdfSpeichern(pfad), pfad };
            }

            // ---- Sicherungen
            case "sicherung.jetzt":
            {
                var ordner = Einst.Text("sicherungOrdner", "");
                var datei = Tresor.SicherungNach(ordner == "" ? Tresor.SicherungsOrdner : ordner);
                AnhaengeSichern(datei);
                Einst.Setzen("sicherungZuletzt", DateTime.Now.ToString("o"));
                return new { datei };
            }
            case "sicherung.ordner":
            {
                var ordner = await host.OrdnerWaehlen(En ? "Folder for backups" : "Ordner für Sicherungen");
                if (ordner != null) Einst.Setzen("sicherungOrdner", ordner);
                return new { ordner };
            }
            case "sicherung.pruefen":
            {
                var datei = S(p, "datei") is { Length: > 0 } d ? d : await host.DateiWaehlen((En ? "Backup" : "Sicherung") + "|*" + Tresor.Endung);
                if (datei == null) return null;
                var (ok, anzahl, fehler) = Tresor.SicherungPruefen(datei, S(p, "passwort"));
                return new { ok, anzahl, fehler, datei };
            }
            case "sicherung.einspielen":
            {
                Offen();
                if (!Tresor.SicherungEinspielen(S(p, "datei"), S(p, "passwort"))) return new { ok = false };
                NachEntsperren();
                CloudBald();
                return new { ok = true };
            }
            case "sicherung.zusammenfuehren":
            {
                Offen();
                var (neu, doppelt) = Tresor.SicherungZusammenfuehren(S(p, "datei"), S(p, "passwort"));
                CloudBald();
                return new { neu, doppelt };
            }

            // ---- Einstellungen
            case "einst.setzen":
            {
                var werte = p["werte"] as JsonObject ?? new JsonObject();
                foreach (var (k, v) in werte)
                    if (EinstSchluessel.Contains(k)) Einst.Setzen(k, v);
                if (werte.Any(w => w.Key is "autotypeTaste" or "autotypeAn" or "schnellTaste" or "schnellAn")) Ereignis("tasteNeu", new { });
                return Einst.Lesen();
            }
            case "autostart":
                Autostart.Setzen(B(p, "an"));
                return new { an = Autostart.An };
            case "browserSchutz":
                BrowserSchutz(B(p, "an"));
                Einst.Setzen("browserSchutz", B(p, "an"));
                return new { an = BrowserSchutzAn() };

            // ---- PIN, Hello, zweiter Faktor
            case "pin.an":
                Offen();
                Schnell.PinSetzen(Tresor.SchluesselKopie(), S(p, "pin"));
                return new { pin = true, pinLaenge = Schnell.PinLaenge };
            case "pin.aus":
                Offen();
                Schnell.PinAus();
                return new { pin = false };
            case "hello.an":
                Offen();
                if (!await HelloBestaetigen(En ? "Turn on Windows Hello for LANVEDOR Passwortmanager" : "Windows Hello für LANVEDOR Passwortmanager einschalten"))
                    return new { hello = false };
                Schnell.HelloSetzen(Tresor.SchluesselKopie());
                return new { hello = true };
            case "hello.aus":
                Offen();
                Schnell.HelloAus();
                return new { hello = false };
            case "zweitfaktor.beginnen":
            {
                Offen();
                var (geheim, adresse) = Zweit.Beginnen(S(p, "konto", Environment.UserName));
                return new { geheim, adresse, qr = Zweitfaktor.QrSvg(adresse) };
            }
            case "zweitfaktor.bestaetigen":
                Offen();
                return new { ok = Zweit.Bestaetigen(S(p, "code"), S(p, "konto", Environment.UserName)) };
            case "zweitfaktor.aus":
                if (!Tresor.PasswortPruefen(S(p, "passwort"))) return new { ok = false };
                Zweit.Aus();
                return new { ok = true };

            // ---- Cloud
            case "cloud.login":
            {
                Darf();
                var (ok, fehler, login, token, endpunkt) = await Cloud.LoginStarten(S(p, "adresse"));
                if (!ok) return new { ok, fehler };
                loginAbbruch?.Cancel();
                loginAbbruch = new CancellationTokenSource();
                loginErgebnis = null;
                var abbruch = loginAbbruch.Token;
                var adresse = Cloud.AdresseNorm(S(p, "adresse"));
                host.Oeffnen(login);
                // Im Hintergrund auf den Browser warten; das Ergebnis holt "cloud.verbinden".
                _ = Task.Run(async () =>
                {
                    var (fertig, name, appPw, server) = await Cloud.LoginAbwarten(endpunkt, token, abbruch);
                    if (fertig) loginErgebnis = (server == "" ? adresse : server, name, appPw);
                    if (!abbruch.IsCancellationRequested) Ereignis("cloudLogin", new { ok = fertig, benutzer = name });
                });
                return new { ok, fehler, login };
            }
            case "cloud.loginAbbrechen":
                loginAbbruch?.Cancel();
                loginErgebnis = null;
                return null;
            case "cloud.verbinden":
            {
                Darf();
                var (adresse, benutzer, appPw) = loginErgebnis ?? throw new InvalidOperationException("kein_login");
                var (ok, fehler, uebernommen) = await Cloud.Verbinden(adresse, benutzer, appPw, S(p, "passwort"));
                if (!ok) return new { ok, fehler, uebernommen };
                loginErgebnis = null;
                if (Tresor.Offen) NachEntsperren();
                Ereignis("cloud", CloudInfo());
                Ereignis("tresor", new { });
                return new { ok, fehler, uebernommen };
            }
            case "cloud.abgleich":
                Darf(); Offen();
                return await CloudAbgleich(B(p, "voll"));
            case "cloud.trennen":
                Cloud.Trennen();
                Ereignis("tresor", new { });
                return CloudInfo();
            case "cloud.info":
                return CloudInfo();

            // ---- Lizenz
            case "lizenz":
                return LizenzInfo();
            case "lizenz.aktivieren":
            {
                var (ok, fehler) = await Lizenz.Aktivieren(S(p, "token"));
                Ereignis("lizenz", LizenzInfo());
                return new { ok, fehler, lizenz = LizenzInfo() };
            }
            case "lizenz.pruefen":
                await Lizenz.Nachpruefen();
                return LizenzInfo();
            case "lizenz.entfernen":
                Lizenz.TokenEntfernen();
                Ereignis("lizenz", LizenzInfo());
                return LizenzInfo();

            // ---- Aktualisierung
            case "update.pruefen":
            {
                await Lizenz.VersionHolen();
                var (ok, grund, version, _, _) = update.Planung();
                var z = Lizenz.Zustand();
                return new { ok, grund, version, neuer = ok && Aktualisierung.Neuer(version, Kern.Programm.Version), hinweis = (string?)z[En ? "versionHinweisEn" : "versionHinweis"] ?? "" };
            }
            case "update.holen":
            {
                var (ok, grund, pfad) = await update.Holen((geladen, gesamt) => Ereignis("update", new { geladen, gesamt }));
                if (ok) updatePfad = pfad;
                return new { ok, grund };
            }
            case "update.starten":
            {
                var (ok, grund) = update.Starten(updatePfad ?? throw new InvalidOperationException("kein_update"));
                // Das Setup ersetzt das laufende Programm.
                if (ok) host.Ui(host.Beenden);
                return new { ok, grund };
            }

            // ---- Netzlaufwerke
            case "laufwerke":
                return new { liste = Laufwerke.Uebersicht(), vorhanden = Laufwerke.Vorhandene().Select(v => new { buchstabe = v.Buchstabe, pfad = v.Pfad }) };
            case "laufwerk.speichern":
            {
                var l = (JsonObject)(p["laufwerk"] as JsonObject ?? throw new ArgumentException("laufwerk")).DeepClone();
                // Ein verknüpfter Tresor-Eintrag leiht Benutzer und Passwort.
                if ((string?)l["tresorId"] is { Length: > 0 } tid)
                {
                    Offen();
                    var e = Tresor.Holen(tid) ?? throw new InvalidOperationException("nicht_gefunden");
                    l["benutzer"] = (string?)e["benutzer"] ?? "";
                    l["passwort"] = (string?)e["passwort"] ?? "";
                }
                return new { id = Laufwerke.Speichern(l) };
            }
            case "laufwerk.entfernen":
                Laufwerke.Entfernen(S(p, "id"), B(p, "trennen"));
                return null;
            case "laufwerk.aktiv":
                Laufwerke.Aktiv(S(p, "id"), B(p, "an", true));
                return null;
            case "laufwerke.pruefen":
            {
                Darf();
                var (gut, gesamt) = await Laufwerke.Pruefen(S(p, "id") is { Length: > 0 } id ? id : null, B(p, "erzwingen"));
                return new { gut, gesamt, liste = Laufwerke.Uebersicht() };
            }
            case "laufwerke.protokoll":
                return Laufwerke.ProtokollLesen();

            // ---- Windows-Anmeldeinformationen
            case "windows":
                Offen();
                return Anmeldeinfo.Liste().Select(WinEintrag);
            case "windows.passwort":
                Offen();
                return new { passwort = Anmeldeinfo.Passwort(S(p, "ziel"), (Anmeldeinfo.Art)I(p, "typ", 1)) };
            case "windows.schreiben":
                Offen();
                return new { ok = Anmeldeinfo.Schreiben(S(p, "ziel"), S(p, "benutzer"), S(p, "passwort"), (Anmeldeinfo.Art)I(p, "typ", 1)) };
            case "windows.loeschen":
                Offen();
                return new { ok = Anmeldeinfo.Loeschen(S(p, "ziel"), (Anmeldeinfo.Art)I(p, "typ", 1)) };
        }
        throw new ArgumentException("unbekannt: " + m);
    }

    /// Speichert einen eigenen Eintrag (neu, wenn id leer ist) oder einen geteilten; gibt die id zurück.
    private string EintragSpeichern(string id, JsonObject e)
    {
        if (id != "" && (bool?)Tresor.Holen(id)?["_geteilt"] == true)
        {
            if (!Tresor.GeteiltAendern(id, e, out var fehler)) throw new InvalidOperationException(fehler);
        }
        else id = Tresor.Speichern(e, id == "" ? null : id);
        CloudBald();
        return id;
    }

    /// Ein Anhang des Eintrags, wie er unter "anhaenge" steht.
    private JsonObject Anhang(string id, string aid) =>
        (Tresor.Holen(id)?["anhaenge"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(a => (string?)a["id"] == aid)
        ?? throw new InvalidOperationException("nicht_gefunden");

    /// Legt eingelesene Einträge in den Puffer und zeigt sie der Seite zur Vorschau.
    private object Vorschau(List<JsonObject> eintraege, string format, int uebersprungen)
    {
        var puffer = Krypto.NeueId();
        importPuffer[puffer] = eintraege;
        return new
        {
            puffer, format, uebersprungen, anzahl = eintraege.Count,
            vorschau = eintraege.Select(e => new { art = (string?)e["art"] ?? "login", name = (string?)e["name"] ?? "", benutzer = (string?)e["benutzer"] ?? "", url = (string?)e["url"] ?? "", ordner = (string?)e["ordner"] ?? "" }),
        };
    }

    /// Eine Windows-Anmeldeinformation, wie die Seite sie zeigt.
    private object WinEintrag(Anmeldeinfo.Eintrag a) => new
    {
        ziel = a.Ziel, name = WinName(a.Ziel), typ = (int)a.Typ, typName = Anmeldeinfo.TypName(a.Typ, En),
        benutzer = a.Benutzer, kommentar = a.Kommentar, geschrieben = a.Geschrieben.ToString("o"), lesbar = a.PasswortLesbar,
    };

    /// Ein Eintrag, wie ihn der Sicherheitscheck auflistet.
    private static object Eintrag((string Id, JsonObject Klartext) x, string? info) => new
    {
        id = x.Id, name = (string?)x.Klartext["name"] ?? "", benutzer = (string?)x.Klartext["benutzer"] ?? "",
        url = (string?)x.Klartext["url"] ?? "", info,
    };

    /// Einträge, deren Feld "ablauf" in den nächsten tage Tagen liegt oder schon vorbei ist.
    private List<(string Id, string Name, string Art, DateTime Bis, int Tage)> Ablaeufe(int tage)
    {
        var liste = new List<(string Id, string Name, string Art, DateTime Bis, int Tage)>();
        foreach (var (id, e) in Tresor.Alle())
        {
            if (!DateTime.TryParse((string?)e["ablauf"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var bis)) continue;
            int rest = (int)Math.Floor((bis.Date - DateTime.Today).TotalDays);
            if (rest <= tage) liste.Add((id, (string?)e["name"] ?? "", (string?)e["art"] ?? "login", bis, rest));
        }
        return liste.OrderBy(a => a.Bis).ToList();
    }

    /// Sagt über host.Hinweis, was in den nächsten 14 Tagen abläuft oder abgelaufen ist.
    private void AblaufPruefen()
    {
        if (!Tresor.Offen) return;
        var liste = Ablaeufe(14);
        if (liste.Count == 0) return;
        host.Hinweis(string.Join("\n", liste.Take(5).Select(a => En
            ? $"{ArtName(a.Art)} \"{a.Name}\" " + (a.Tage < 0 ? "has expired." : $"expires in {a.Tage} days.")
            : $"{ArtName(a.Art)} „{a.Name}“ " + (a.Tage < 0 ? "ist abgelaufen." : $"läuft in {a.Tage} Tagen ab."))), true);
    }

    /// Räumt die Anhänge weg, auf die kein Eintrag mehr zeigt, Papierkorb und geteilte eingeschlossen.
    private int AnhaengeAufraeumen() =>
        Anh.Aufraeumen(Tresor.Liste(true).Where(k => k.Papierkorb != null).Select(k => Tresor.Holen(k.Id)).Concat(Tresor.Alle().Select(x => x.Klartext))
            .SelectMany(e => (e?["anhaenge"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(a => (string?)a["id"] ?? "")).ToList());

    /// Die Anhänge als zip neben der Sicherung: &lt;Sicherung ohne Endung&gt;-Anhaenge.zip.
    private void AnhaengeSichern(string sicherung)
    {
        var ordner = Path.Combine(Daten, "anhaenge");
        if (!Directory.Exists(ordner) || !Directory.EnumerateFiles(ordner).Any()) return;
        var zip = Path.ChangeExtension(sicherung, null) + "-Anhaenge.zip";
        File.Delete(zip);
        ZipFile.CreateFromDirectory(ordner, zip);
    }

    /// Die zweite Taste: das Fenster vorne merken und die Suche zeigen; gesperrt erst entsperren.
    public void SchnellsucheTaste()
    {
        // Steht das eigene Fenster vorne, gilt das zuletzt benutzte fremde.
        var vorne = Tippen.GetForegroundWindow();
        schnellFenster = vorne != host.Fenster ? vorne : LetztesFremdes;
        if (!Tresor.Offen)
        {
            schnellWartet = true;
            WarSichtbar = host.Sichtbar;
            host.Nachvorn();
            Ereignis("entsperrenFuer", new { titel = Tippen.Titel(schnellFenster) });
            return;
        }
        host.Nachvorn();
        Ereignis("schnellsuche", Schnellsuche());
    }

    /// Nach dem Entsperren: eine wartende Schnellsuche fortsetzen.
    private void NachEntsperrenWeiter()
    {
        if (!schnellWartet) return;
        schnellWartet = false;
        host.Ui(() => { host.Nachvorn(); Ereignis("schnellsuche", Schnellsuche()); });
    }

    /// Der Titel des gemerkten Fensters und die Einträge, die zu ihm passen.
    private object Schnellsuche()
    {
        if (schnellFenster == IntPtr.Zero) return new { titel = "", treffer = new List<Treffer.Kandidat>() };
        var titel = Tippen.Titel(schnellFenster);
        return new { titel, treffer = Treffer.Suchen(Tresor.Alle(), titel, Tippen.Prozess(schnellFenster).name) };
    }

    /// Meldet neue oder neu geschriebene Windows-Anmeldeinformationen und hält den Browser-Schutz an.
    private async Task WacheLauf()
    {
        if (!await wacheSperre.WaitAsync(0)) return;
        try
        {
            var neu = Wache.Neue();
            if (neu.Count > 0)
                Ereignis("wache", new { liste = neu.Select(WinEintrag) });
            // Hat ein Browser-Update die Sperre zurückgenommen, wird sie neu gesetzt.
            if (Einst.Schalter("browserSchutz", false) && !BrowserSchutzAn()) BrowserSchutz(true);
        }
        catch { }
        finally { wacheSperre.Release(); }
    }
}
