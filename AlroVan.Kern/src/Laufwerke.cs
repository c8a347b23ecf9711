using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>
/// Netzwerklaufwerke: hinterlegen, selbst verbinden und dauerhaft einbinden.
///
/// Die Anwendung merkt sich die Freigabe und stellt die Verbindung selbst wieder her.
/// Damit das ohne erneute Frage geht, speichert sie den Benutzer und das Passwort unter
/// Windows und setzt sie beim Wiederherstellen in die Anmeldung ein.
/// </summary>
public sealed class Laufwerke
{
    private readonly string datei;
    private readonly string protokollDatei;
    private readonly ILaufwerkSystem sys;
    private readonly object sperre = new();
    private List<JsonObject> liste = new();
    private readonly SemaphoreSlim laeuft = new(1, 1);

    public event Action? Geaendert;

    public Laufwerke(string ordner, ILaufwerkSystem sys)
    {
        Directory.CreateDirectory(ordner);
        this.datei = Path.Combine(ordner, "laufwerke.dat");
        this.protokollDatei = Path.Combine(ordner, "laufwerke-protokoll.txt");
        this.sys = sys;
        Laden();
    }

    private void Laden()
    {
        lock (sperre)
        {
            try
            {
                liste = !File.Exists(datei) ? new() :
                    (JsonNode.Parse(Schutz.LesenText(File.ReadAllText(datei), "laufwerke")) as JsonArray ?? new JsonArray())
                        .OfType<JsonObject>().ToList();
            }
            // A file that is locked just now throws, so the next save can't overwrite it.
            catch (Exception e) when (e is not IOException)
            {
                // An unreadable file yields an empty list, and the next save overwrites that file.
                liste = new();
                Protokoll("Die Liste der Laufwerke ließ sich nicht lesen (anderer Windows-Benutzer?).");
            }
        }
    }

    private void Speichern()
    {
        lock (sperre)
        {
            var neu = datei + ".neu";
            // A JsonNode can have only one parent, so the entries are deep-cloned before going
            // into the new array.
            File.WriteAllText(neu, Schutz.SchuetzenText(new JsonArray(liste.Select(x => x.DeepClone()).ToArray()).ToJsonString(), "laufwerke"));
            // Writing to ".neu" and then replacing leaves the previous file whole if the write
            // fails.
            File.Move(neu, datei, true);
        }
        // The event is raised outside the lock.
        Geaendert?.Invoke();
    }

    // ---------------------------------------------------------------- Werte

    /// <summary>Server-Namen aus einem UNC-Pfad: \\server\freigabe\... -> server.</summary>
    public static string Server(string pfad)
    {
        // Example: "\\srv\daten\x" gives "srv"; without a further backslash the whole string is
        // returned.
        var p = (pfad ?? "").Trim().TrimStart('\\');
        int i = p.IndexOf('\\');
        return i < 0 ? p : p[..i];
    }

    /// <summary>UNC-Pfad immer mit genau zwei führenden Backslashes; / wird zu \.</summary>
    public static string PfadNorm(string pfad)
    {
        pfad = (pfad ?? "").Trim().Replace('/', '\\');
        // smb://server/freigabe, so schreibt es macOS
        if (pfad.StartsWith("smb:", StringComparison.OrdinalIgnoreCase)) pfad = pfad[4..];
        pfad = "\\\\" + pfad.TrimStart('\\');
        return pfad.TrimEnd('\\');
    }

    public static string BuchstabeNorm(string b)
    {
        b = (b ?? "").Trim().TrimEnd('\\').TrimEnd(':').ToUpperInvariant();
        // Example: "z:\" gives "Z:"; anything other than one letter A to Z gives "".
        return b.Length == 1 && b[0] is >= 'A' and <= 'Z' ? b + ":" : "";
    }

    /// <summary>Für die Anzeige: ohne Passwort, mit ausgerechnetem Hinweis.</summary>
    public JsonArray Uebersicht()
    {
        lock (sperre)
        {
            return new JsonArray(liste.Select(x =>
            {
                var k = (JsonObject)x.DeepClone();
                // Computed before the password is removed from the copy.
                k["hatPasswort"] = !string.IsNullOrEmpty((string?)k["passwort"]);
                k.Remove("passwort");
                return (JsonNode)k;
            }).ToArray());
        }
    }

    public JsonObject? Holen(string id)
    {
        lock (sperre) return liste.FirstOrDefault(x => (string?)x["id"] == id)?.DeepClone() as JsonObject;
    }

    /// <summary>Neu, wenn id leer oder unbekannt ist. Gibt die Kennung zurück.</summary>
    public string Speichern(JsonObject neu)
    {
        string? id = (string?)neu["id"];
        lock (sperre)
        {
            var eintrag = id == null ? null : liste.FirstOrDefault(x => (string?)x["id"] == id);
            if (eintrag == null)
            {
                // A supplied but unknown id is replaced by a new one, and the new id is returned.
                eintrag = new JsonObject { ["id"] = id = Krypto.NeueId(), ["aktiv"] = true, ["angelegt"] = Zeit.Jetzt };
                liste.Add(eintrag);
            }
            eintrag["name"] = ((string?)neu["name"] ?? "").Trim();
            eintrag["buchstabe"] = BuchstabeNorm((string?)neu["buchstabe"]);
            eintrag["pfad"] = PfadNorm((string?)neu["pfad"] ?? "");
            eintrag["benutzer"] = ((string?)neu["benutzer"] ?? "").Trim();
            // Ein leeres Passwortfeld im Formular heißt "nicht geändert": der Angezeigte
            // Wert wird absichtlich nicht mit ausgeliefert.
            if (neu["passwort"] is JsonValue p && p.ToString() is { Length: > 0 } pw) eintrag["passwort"] = pw;
            if (neu["aktiv"] is JsonValue a) eintrag["aktiv"] = a.GetValue<bool>();
            if (neu["tresorId"] is JsonValue t) eintrag["tresorId"] = t.ToString();
            // Every save resets the status until the next check.
            eintrag["status"] = "neu";
        }
        Speichern();
        return id!;
    }

    public void Entfernen(string id, bool trennen)
    {
        JsonObject? e;
        // The entry leaves the list before disconnecting, which uses the letter if set, else the
        // path.
        lock (sperre) { e = liste.FirstOrDefault(x => (string?)x["id"] == id); if (e != null) liste.Remove(e); }
        if (e != null && trennen)
            sys.Trennen(((string?)e["buchstabe"]) is { Length: > 0 } b ? b : (string)e["pfad"]!, true);
        Speichern();
    }

    public void Aktiv(string id, bool an)
    {
        lock (sperre) { var e = liste.FirstOrDefault(x => (string?)x["id"] == id); if (e != null) e["aktiv"] = an; }
        Speichern();
    }

    // ---------------------------------------------------------------- Vorschläge

    /// <summary>Noch nicht hinterlegte Netzwerklaufwerke am Rechner, zum Übernehmen.</summary>
    public List<(string Buchstabe, string Pfad)> Vorhandene()
    {
        // A drive counts as known only when both letter and path match, ignoring case in the path.
        HashSet<string> bekannt;
        lock (sperre) bekannt = new HashSet<string>(liste.Select(x => (string?)x["buchstabe"] + "|" + ((string?)x["pfad"] ?? "").ToLowerInvariant()));
        return sys.AlleVerbundenen().Where(v => !bekannt.Contains(v.Buchstabe + "|" + v.Pfad.ToLowerInvariant())).ToList();
    }

    /// <summary>
    /// Prüft die hinterlegten Freigaben. Ist die Freigabe schon da, bleibt sie da;
    /// fehlt sie, wird neu verbunden. Immer nur ein Lauf zugleich.
    ///
    /// erzwingen verbindet auch dann neu, wenn die Freigabe schon erreichbar ist.
    /// </summary>
    public async Task<(int gut, int gesamt)> Pruefen(string? nurId = null, bool erzwingen = false)
    {
        // Runs are serialised here; the lock is never held across an await while Einzeln runs on
        // the thread pool.
        await laeuft.WaitAsync();
        try
        {
            List<JsonObject> arbeit;
            lock (sperre)
                arbeit = liste.Where(x => (bool?)x["aktiv"] != false
                    && (nurId == null || (string?)x["id"] == nurId)).Select(x => (JsonObject)x.DeepClone()).ToList();
            int gut = 0;
            foreach (var l in arbeit)
            {
                var (ok, status, meldung) = await Task.Run(() => Einzeln(l, erzwingen));
                if (ok) gut++;
                lock (sperre)
                {
                    // An entry removed during the run is skipped, though its result still counts
                    // in gut. Results go to the live entry rather than the clone, so other edits
                    // made meanwhile remain.
                    if (liste.FirstOrDefault(x => (string?)x["id"] == (string?)l["id"]) is not { } e) continue;
                    e["status"] = status;
                    e["meldung"] = meldung;
                    e["geprueft"] = Zeit.Jetzt;
                    if (ok && status == "verbunden") e["zuletztOk"] = Zeit.Jetzt;
                    // The counter starts from 0 when missing; both success statuses set zuletztOk.
                    if (status == "neu-verbunden") { e["neuVerbunden"] = ((int?)e["neuVerbunden"] ?? 0) + 1; e["zuletztOk"] = Zeit.Jetzt; }
                }
            }
            if (arbeit.Count > 0) Speichern();
            return (gut, arbeit.Count);
        }
        finally { laeuft.Release(); }
    }

    /// <summary>
    /// Prüft eine Freigabe und verbindet sie bei Bedarf neu. Ist der Buchstabe schon
    /// belegt, wird er getrennt und die Freigabe frisch verbunden.
    /// </summary>
    private (bool ok, string status, string meldung) Einzeln(JsonObject l, bool erzwingen)
    {
        string b = (string?)l["buchstabe"] ?? "", pfad = (string?)l["pfad"] ?? "";
        string name = Anzeige(l), benutzer = (string?)l["benutzer"] ?? "", pw = (string?)l["passwort"] ?? "";
        // With a letter the target is its root, e.g. "Z:\"; otherwise the UNC path.
        string ziel = b != "" ? b + "\\" : pfad;

        if (!erzwingen)
        {
            // Without a letter the stored path counts as its own mapping, so only reachability
            // decides.
            var verbunden = b == "" ? pfad : sys.Verbunden(b);
            if (verbunden != null && verbunden.Equals(pfad, StringComparison.OrdinalIgnoreCase)
                && sys.Erreichbar(ziel, 6000))
                return (true, "verbunden", "");
        }
        string server = Server(pfad);
        // Both probe results are discarded: the share itself is only probed when IPC$ fails, and
        // neither decides the outcome.
        if (!sys.Erreichbar(@"\\" + server + @"\IPC$", 4000)) sys.Erreichbar(pfad, 4000);

        if (benutzer != "" && pw != "") sys.AnmeldungSchreiben(server, benutzer, pw);
        // A letter still mapped, to any path, is dropped before connecting.
        if (b != "" && sys.Verbunden(b) != null) sys.Trennen(b, true);
        int fehler = sys.Verbinden(b == "" ? null : b, pfad, benutzer, pw, true);

        // Schon mit anderem Benutzer am Server angemeldet: alle Verbindungen zu diesem
        // Server trennen und noch einmal versuchen.
        if (fehler == 1219)
        {
            // Every connection to the same server is dropped, including those without a letter,
            // and then the server's IPC$ session; a second 1219 after the single retry ends as an
            // error.
            foreach (var vielleicht in sys.AlleVerbundenen().Where(v =>
                Server(v.Pfad).Equals(server, StringComparison.OrdinalIgnoreCase)))
            {
                // Den Buchstaben treffen, wenn es einen gibt, sonst den Pfad.
                sys.Trennen(vielleicht.Buchstabe != "" ? vielleicht.Buchstabe : vielleicht.Pfad, true);
            }
            sys.Trennen(@"\\" + server + @"\IPC$", true);
            fehler = sys.Verbinden(b == "" ? null : b, pfad, benutzer, pw, true);
        }

        // Buchstabe schon belegt: trennen und noch einmal versuchen
        if (fehler == 85 && b != "") { sys.Trennen(b, true); fehler = sys.Verbinden(b, pfad, benutzer, pw, true); }

        // Success needs code 0 and a reachable target; code 0 with an unreachable target becomes
        // "fehler" with "verbunden, aber nicht lesbar" and no code suffix.
        if (fehler == 0 && sys.Erreichbar(ziel, 8000)) { Protokoll($"{name}: neu verbunden ({ziel})"); return (true, "neu-verbunden", ""); }
        var text = fehler == 0 ? "verbunden, aber nicht lesbar" : FehlerText(fehler);
        Protokoll($"{name}: {text} (Code {fehler})");
        return (false, "fehler", text + (fehler != 0 ? $" ({fehler})" : ""));
    }

    private static string Anzeige(JsonObject l)
    {
        if (((string?)l["name"]) is { Length: > 0 } n) return n;
        return ((((string?)l["buchstabe"]) is { Length: > 0 } b ? b + " " : "") + (string?)l["pfad"]);
    }

    /// <summary>Fehlertexte auf Deutsch; die gängigsten SMB-Fährnisse eigens.</summary>
    public static string FehlerText(int code) => code switch
    {
        5 => "Zugriff verweigert",
        53 => "Netzwerkpfad nicht gefunden (Server aus oder Name falsch)",
        67 => "Freigabe nicht gefunden",
        85 => "Laufwerksbuchstabe schon belegt",
        86 => "Passwort falsch",
        // 1219: der Server hält die alte Sitzung mit anderem Benutzer offen
        1219 => "Schon mit anderem Benutzer am Server angemeldet",
        1222 => "Kein Netzwerk",
        1326 => "Benutzername oder Passwort falsch",
        1327 => "Konto gesperrt oder eingeschränkt",
        1330 => "Passwort abgelaufen",
        1909 => "Konto gesperrt",
        1203 => "Kein Netzwerkanbieter hat den Pfad angenommen",
        1231 => "Server nicht erreichbar",
        2202 => "Benutzername ungültig",
        _ => "Verbindung fehlgeschlagen",
    };

    // ---------------------------------------------------------------- Protokoll

    /// <summary>Höchstzahl der Zeilen im Protokoll.</summary>
    private const int LogLimit = 500;

    /// <summary>Protokoll; auf <see cref="LogLimit"/> Zeilen knapp gehalten.</summary>
    public void Protokoll(string text)
    {
        // Logging failures are swallowed so that a check never fails because of the log.
        try
        {
            lock (sperre)
            {
                var zeilen = File.Exists(protokollDatei) ? File.ReadAllLines(protokollDatei).ToList() : new List<string>();
                zeilen.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text);
                // Keeps the newest 500 lines; with 501 lines the oldest one is dropped.
                if (zeilen.Count > LogLimit) zeilen = zeilen.Skip(zeilen.Count - LogLimit).ToList();
                File.WriteAllLines(protokollDatei, zeilen);
            }
        }
        catch { }
    }

    public List<string> ProtokollLesen(int n = 200)
    {
        // Newest lines first, at most n.
        try { return File.Exists(protokollDatei) ? File.ReadAllLines(protokollDatei).Reverse().Take(n).ToList() : new(); }
        catch { return new(); }
    }

    // ---------------------------------------------------------------- Anmeldung

    /// <summary>Klartext-Passwort für die Anmeldung.</summary>
    internal string? Passwort(string id)
    {
        lock (sperre) return (string?)liste.FirstOrDefault(x => (string?)x["id"] == id)?["passwort"];
    }

    public int Anzahl { get { lock (sperre) return liste.Count; } }
}
