/*
 * Keeps a password vault as one JSON file in a folder and, while unlocked, holds decrypted copies
 * of its entries in memory. Loading parses the file into a document. Unlocking stores the vault
 * key and an optional private key, then decrypts own entries into one cache and shared entries
 * into another. Each change edits the raw JSON node, re-encrypts its data, refreshes the cache and
 * then calls Sichern, which writes through a temporary file, keeps backups and raises Geaendert.
 * All state sits behind one lock, and the event is raised after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>Der verschluesselte Tresor auf diesem Geraet.</summary>
/// <remarks>
/// Eine Datei tresor.glxpw im Ordner mit Kopf und Eintraegen. Gesperrt
/// liegt nur die Datei vor. Nach Entsperren entstehen die
/// entschluesselten Kopien im Speicher, beim Sperren werden die
/// Schluessel genullt.
/// </remarks>
public sealed class Tresor
{
    /// <summary>
    /// A single monitor guards the document, the key and both caches. It is re-entrant, so Neuladen
    /// can call Laden while already holding it.
    /// </summary>
    private readonly object sperre = new();
    private readonly string ordner;
    /// <summary>
    /// The whole parsed file: header, entry rows, shared rows and cloud settings.
    /// </summary>
    private JsonObject doc = new();
    /// <summary>
    /// Vault key. Null means locked, which Offen and Schluessel rely on.
    /// </summary>
    private byte[]? roh;
    /// <summary>
    /// Decrypted own entries by id. Tombstones and entries that failed to decrypt are never in
    /// here, so everything that lists entries filters through this map.
    /// </summary>
    private readonly Dictionary<string, JsonObject> klar = new();
    /// <summary>
    /// Decrypted shared entries by id. This map stays empty while privat is null.
    /// </summary>
    private readonly Dictionary<string, JsonObject> geteiltKlar = new();
    /// <summary>
    /// Private key unwrapped from the header's "privat" field. It is needed only to open the
    /// per-entry keys of shared rows.
    /// </summary>
    private byte[]? privat;

    public const string Endung = ".glxpw";

    public Tresor(string ordner)
    {
        this.ordner = ordner;
        Directory.CreateDirectory(ordner);
        Laden();
    }

    public string Datei => Path.Combine(ordner, "tresor.glxpw");
    public string SicherungsOrdner => Path.Combine(ordner, "Sicherungen");

    // Nach Speichern, Neuladen, Entsperren und Sperren, damit die
    // Oberflaeche mitzieht.
    public event Action? Geaendert;

    /// <summary>
    /// A vault counts as set up once its header carries a wrapped key, even if no entry exists yet.
    /// </summary>
    public bool Eingerichtet =>
        doc["kopf"] is JsonObject k && k["schluessel"] is not null;

    public bool Offen => roh is not null;

    public JsonObject Kopf => (JsonObject)doc["kopf"]!;

    /// <summary>
    /// Returns the entry array and, if it is missing or not an array, puts a new empty one into the
    /// document, so callers never see null.
    /// </summary>
    public JsonArray Roh => doc["eintraege"] as JsonArray ?? (JsonArray)(doc["eintraege"] = new JsonArray());

    internal JsonObject Dokument => doc;
    /// <summary>
    /// Every operation that needs the key reads it through this property, so on a locked vault they
    /// throw here before touching anything.
    /// </summary>
    internal byte[] Schluessel => roh ?? throw new InvalidOperationException("gesperrt");
    public JsonObject? Cloud => doc["cloud"] as JsonObject;

    #region Datei

    private void Laden()
    {
        lock (sperre)
        {
            try
            {
                // A missing file gives an empty document; that is the first-start case, not an
                // error.
                doc = File.Exists(Datei) ? JsonNode.Parse(File.ReadAllText(Datei))!.AsObject() : new JsonObject();
            }
            // A file that can't be read just now (locked, no access) throws and is not taken for
            // a broken one, so the next save can't overwrite it with an empty vault.
            catch (Exception e) when (e is not IOException and not UnauthorizedAccessException)
            {
                // zerstoerten Tresor beiseite legen, leer weitermachen
                try { File.Copy(Datei, Datei + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
                doc = new JsonObject();
            }
            // Fills in defaults after every load, including the fallback paths, so Roh and Liste
            // always find an entry array.
            doc["format"] ??= "alrovan-windows";
            doc["eintraege"] ??= new JsonArray();
        }
    }

    public void Neuladen()
    {
        lock (sperre)
        {
            // Reloading replaces doc, so the caches are rebuilt from the new rows while the key is
            // still held; a locked vault stays locked.
            Laden();
            if (roh is not null) AllesEntschluesseln();
        }
        Geaendert?.Invoke();
    }

    public void Sichern()
    {
        lock (sperre)
        {
            doc["gespeichert"] = Zeit.Jetzt;
            var tmp = Datei + ".neu";
            // Writing to a side file first and then moving it over the target means the vault file
            // on disk is always either the complete old or the complete new version.
            File.WriteAllText(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
            // Runs before the move, so the daily copy holds the state from before the first save
            // of the day.
            if (File.Exists(Datei)) TagesSicherung();
            File.Move(tmp, Datei, overwrite: true);
        }
        Geaendert?.Invoke();
    }

    private void TagesSicherung()
    {
        try
        {
            Directory.CreateDirectory(SicherungsOrdner);
            var heute = Path.Combine(SicherungsOrdner, "tresor-" + DateTime.Now.ToString("yyyy-MM-dd") + Endung);
            // Only the first save of a day creates its copy; later saves that day leave it alone.
            if (!File.Exists(heute)) File.Copy(Datei, heute);
            // The names contain yyyy-MM-dd, so sorting them in descending order puts the newest
            // first. Skip(30) keeps thirty days of copies and deletes the rest; a failed delete is
            // ignored.
            foreach (var alt in Directory.GetFiles(SicherungsOrdner, "tresor-????-??-??.glxpw")
                         .OrderByDescending(f => f).Skip(30))
                try { File.Delete(alt); } catch { }
        }
        catch { }
    }

    /// <summary>Sicherung vor riskanten Vorgaengen - vor Einspielen, Import und Wiederherstellung.</summary>
    public string? AnlassSicherung(string anlass)
    {
        try
        {
            // Without a vault file there is nothing to keep, and null tells the caller no snapshot
            // was taken.
            if (!File.Exists(Datei)) return null;
            Directory.CreateDirectory(SicherungsOrdner);
            // The name has second resolution. Two snapshots with the same reason within one second
            // overwrite each other.
            var ziel = Path.Combine(SicherungsOrdner, "vor-" + anlass + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + Endung);
            File.Copy(Datei, ziel, overwrite: true);
            // nur die letzten zwanzig solcher Schnappschuesse behalten
            foreach (var alt in Directory.GetFiles(SicherungsOrdner, "vor-*.glxpw")
                         .OrderByDescending(File.GetLastWriteTimeUtc).Skip(20))
                try { File.Delete(alt); } catch { }
            return ziel;
        }
        catch { return null; }
    }

    #endregion
    #region Anlegen, Entsperren, Wiedercode, Passwort ändern

    /// <summary>Neue tresor.glxpw mit Masterpasswort; gibt den Wiedercode zurück.</summary>
    public string Anlegen(string passwort)
    {
        // Rejected before any key derivation. A seven-character password throws ArgumentException
        // and the vault is left unchanged.
        if (passwort.Length < 8) throw new ArgumentException("kurz");
        // Krypto.NeuerTresor returns the header to store, the raw key and the recovery code. Only
        // the code goes back to the caller.
        var (k, schl, wc) = Krypto.NeuerTresor(passwort, Krypto.Iter, Krypto.WiederIter);
        lock (sperre)
        {
            // Replacing an existing vault first copies the old file aside, because the new
            // document drops every old entry.
            if (Eingerichtet) AnlassSicherung("neuer-tresor");
            doc = new JsonObject
            {
                ["format"] = "alrovan-windows",
                ["kopf"] = k,
                ["eintraege"] = new JsonArray(),
                ["angelegt"] = Zeit.Jetzt,
            };
            roh = schl;
            klar.Clear();
            geteiltKlar.Clear();
            // A new vault has no private key, so shared entries cannot be opened until one is set
            // through Privat.
            privat = null;
        }
        // Called after the lock is released so that Geaendert handlers run outside it; the
        // recovery code is returned only after the file is written.
        Sichern();
        return wc;
    }

    public bool Entsperren(string passwort)
    {
        if (!Eingerichtet) return false;
        // A CryptographicException from the unlock becomes false. Any other exception reaches the
        // caller.
        try { Oeffnen(Krypto.Entsperren(Kopf, passwort)); return true; }
        catch (CryptographicException) { return false; }
    }

    public void Oeffnen(byte[] r)
    {
        lock (sperre)
        {
            // The array is stored as it is, not copied, so Sperren later zeroes the caller's array
            // too.
            roh = r;
            privat = null;
            try
            {
                var key = Kopf["privat"]?.GetValue<string>();
                // A private key that fails to open is swallowed. The vault still unlocks, and
                // shared entries just stay hidden.
                if (!string.IsNullOrEmpty(key)) privat = Krypto.PrivatEntsperren(r, key);
            }
            catch { }
            AllesEntschluesseln();
        }
        Geaendert?.Invoke();
    }

    public bool MitWiedercode(string code, string neuesPasswort)
    {
        try
        {
            // The key is recovered from the code first; if that throws, no snapshot is made and
            // nothing changes.
            var schl = Krypto.MitWiedercode(Kopf, code);
            AnlassSicherung("wiederherstellung");
            // Wraps the same vault key again under the new password, so entry data needs no
            // re-encryption. The lokalGeaendert flag marks the header as changed on this device.
            lock (sperre) { Krypto.NeuVerpacken(Kopf, schl, neuesPasswort); Kopf["lokalGeaendert"] = true; }
            Oeffnen(schl);
            Sichern();
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    public bool PasswortPruefen(string pw)
    {
        // The derived key is zeroed at once, because only success matters here. Any exception, not
        // only a wrong password, gives false.
        try { CryptographicOperations.ZeroMemory(Krypto.Entsperren(Kopf, pw)); return true; }
        catch { return false; }
    }

    public bool PasswortAendern(string alt, string neu)
    {
        // Needs both the old password and an unlocked vault, because the key being rewrapped is
        // the one held in memory.
        if (!PasswortPruefen(alt) || roh is null) return false;
        AnlassSicherung("passwort");
        lock (sperre)
        {
            Krypto.NeuVerpacken(Kopf, roh, neu);
            Kopf["lokalGeaendert"] = true;
        }
        Sichern();
        return true;
    }

    /// <summary>Neuen Wiederherstellungscode erzeugen - der alte wird ungueltig.</summary>
    public string? NeuerWiedercode(string pw)
    {
        if (!PasswortPruefen(pw) || roh is null) return null;
        string code;
        // Krypto.NeuerWiedercode writes into the header and returns the code. The header is saved
        // before the code is handed out.
        lock (sperre) { code = Krypto.NeuerWiedercode(Kopf, roh); Kopf["lokalGeaendert"] = true; }
        Sichern();
        return code;
    }

    public void Sperren()
    {
        lock (sperre)
        {
            // The arrays are zeroed in place before the references are dropped. Copies from
            // SchluesselKopie are separate arrays and keep their contents.
            if (roh is not null) CryptographicOperations.ZeroMemory(roh);
            if (privat is not null) CryptographicOperations.ZeroMemory(privat);
            roh = null;
            privat = null;
            klar.Clear();
            geteiltKlar.Clear();
        }
        Geaendert?.Invoke();
    }

    /// <summary>Kopie des Eintragsschluessels.</summary>
    public byte[] SchluesselKopie() => (byte[])Schluessel.Clone();
    #endregion

    #region Eintraege

    /// <summary>
    /// Callers hold sperre. This method rebuilds both caches from scratch, so entries that were
    /// removed from the document disappear from the caches as well.
    /// </summary>
    private void AllesEntschluesseln()
    {
        klar.Clear();
        foreach (var n in Roh)
        {
            if (n is not JsonObject e || e["id"]?.GetValue<string>() is not { } id) continue;
            if (e["geloescht"]?.GetValue<bool>() == true) continue;   // Grabstein
            // An entry that fails to decrypt is simply absent from klar, so Liste, Holen and Alle
            // skip it.
            try { klar[id] = EntschluesselnEintrag(e); }
            catch { /* ein defekter einzelner Eintrag haelt die anderen nicht auf */ }
        }
        // geteilte Eintraege: der Schluessel je Eintrag liegt verpackt in
        // der Zeile, der eigene private Schluessel entsperrt die Pakete.
        geteiltKlar.Clear();
        // Without a private key the shared rows stay encrypted and geteiltKlar remains empty.
        if (doc["geteilt"] is JsonArray ge && privat is not null)
            foreach (var n in ge)
            {
                if (n is not JsonObject e || e["id"]?.GetValue<string>() is not { } eid) continue;
                try
                {
                    // Each shared row carries its own entry key, wrapped for the private key and
                    // bound to the entry id.
                    var schl = Krypto.TeilenEntpacken(privat, eid, e["schluessel"]!.GetValue<string>());
                    geteiltKlar[eid] = Krypto.EintragEntschluesseln(schl, eid, e["daten"]!.GetValue<string>());
                }
                catch { }
            }
    }

    private JsonObject EntschluesselnEintrag(JsonObject e)
    {
        var id = e["id"]!.GetValue<string>();
        var pw = e["schluessel"]?.GetValue<string>();
        // A row with its own wrapped key is opened through it; a row without one uses the vault
        // key directly. VerschluesselnEintrag makes the same choice, so both directions always
        // agree.
        var schl = string.IsNullOrEmpty(pw) ? Schluessel : Krypto.SchluesselEntpacken(Schluessel, id, pw);
        return Krypto.EintragEntschluesseln(schl, id, e["daten"]!.GetValue<string>());
    }

    internal string VerschluesselnEintrag(JsonObject e, JsonObject klartext)
    {
        var id = e["id"]!.GetValue<string>();
        var pw = e["schluessel"]?.GetValue<string>();
        var schl = string.IsNullOrEmpty(pw) ? Schluessel : Krypto.SchluesselEntpacken(Schluessel, id, pw);
        return Krypto.EintragVerschluesseln(schl, id, klartext);
    }

    /// <summary>
    /// Linear search that returns the first row with the id, or null. This includes tombstones and
    /// entries in the trash.
    /// </summary>
    private JsonObject? RohEintrag(string id) =>
        Roh.OfType<JsonObject>().FirstOrDefault(x => x["id"]?.GetValue<string>() == id);

    /// <summary>
    /// Summary row for lists. Papierkorb is the time the entry was moved to the trash, or null;
    /// Recht is empty for own entries.
    /// </summary>
    public sealed record Kurz(string Id, string Art, string Name, string Benutzer, string Url,
                       string Ordner, bool Favorit, bool Totp, long Geaendert, long? Papierkorb,
                       bool Geteilt, string Recht, int Staerke, bool Laufwerk);

    public List<Kurz> Liste(bool mitPapierkorb = false)
    {
        lock (sperre)
        {
            var liste = new List<Kurz>();
            foreach (var n in Roh.OfType<JsonObject>())
            {
                if (n["id"]?.GetValue<string>() is not { } id) continue;
                if (n["geloescht"]?.GetValue<bool>() == true) continue;
                // An own row without a decrypted copy is left out, for example one whose
                // decryption failed.
                if (!klar.TryGetValue(id, out var k)) continue;
                long? pk = n["papierkorb"]?.GetValue<long>();
                if (pk.HasValue && !mitPapierkorb) continue;
                liste.Add(KurzVon(id, k, (long?)n["geaendert"] ?? 0, pk, false, ""));
            }
            // Shared entries are never in the trash, so the trash view lists only own entries. A
            // shared row without a right defaults to "lesen".
            if (!mitPapierkorb && doc["geteilt"] is JsonArray ge)
                foreach (var n in ge.OfType<JsonObject>())
                {
                    if (n["id"]?.GetValue<string>() is not { } id) continue;
                    if (!geteiltKlar.TryGetValue(id, out var k)) continue;
                    liste.Add(KurzVon(id, k, (long?)n["geaendert"] ?? 0, null, true,
                        (string?)n["recht"] ?? "lesen"));
                }
            return liste;
        }
    }

    /// <summary>
    /// Missing fields fall back to defaults. An entry without "art" counts as a login, Totp is true
    /// for any non-blank secret, and Staerke rates the stored password.
    /// </summary>
    private static Kurz KurzVon(string id, JsonObject k, long geaendert, long? pk, bool geteilt, string recht) =>
        new(id,
            (string?)k["art"] ?? "login", (string?)k["name"] ?? "", (string?)k["benutzer"] ?? "",
            (string?)k["url"] ?? "", (string?)k["ordner"] ?? "", (bool?)k["favorit"] == true,
            !string.IsNullOrWhiteSpace((string?)k["totp"]), geaendert, pk, geteilt, recht,
            Krypto.Staerke((string?)k["passwort"] ?? "").stufe,
            !string.IsNullOrEmpty((string?)k["laufwerk"]));

    public JsonObject? Holen(string id)
    {
        lock (sperre)
        {
            // Returns a deep copy, so a caller editing the result cannot change the cache without
            // going through Speichern.
            if (klar.TryGetValue(id, out var k)) return (JsonObject)k.DeepClone();
            if (geteiltKlar.TryGetValue(id, out var gk))
            {
                var kopie = (JsonObject)gk.DeepClone();
                // Marks the copy as shared. Speichern and GeteiltAendern strip every underscore
                // key, so the marker is never encrypted.
                kopie["_geteilt"] = true;
                return kopie;
            }
            return null;
        }
    }

    /// <summary>Alle Eintraege ausser dem Papierkorb, eigene zuerst, dann die geteilten.</summary>
    public IEnumerable<(string Id, JsonObject Klartext)> Alle()
    {
        lock (sperre)
        {
            var l = new List<(string, JsonObject)>();
            foreach (var n in Roh.OfType<JsonObject>())
                if ((string?)n["id"] is { } id && n["papierkorb"] is null && klar.TryGetValue(id, out var k))
                    l.Add((id, (JsonObject)k.DeepClone()));
            // Shared entries come after the own ones, in the dictionary's order.
            foreach (var (id, k) in geteiltKlar)
                l.Add((id, (JsonObject)k.DeepClone()));
            return l;
        }
    }

    /// <summary>Speichert; gibt die ID zurueck.</summary>
    public string Speichern(JsonObject neu, string? id = null)
    {
        lock (sperre)
        {
            // Guard: on a locked vault this throws before anything in the document changes.
            _ = Schluessel;
            // Removes helper keys such as _geteilt so they never end up in the encrypted data.
            foreach (var k in neu.Select(p => p.Key).Where(k => k.StartsWith('_')).ToList()) neu.Remove(k);
            long jetzt = Zeit.Jetzt;
            // An id that is null or not found creates a new entry with a fresh id; the id that was
            // passed in is not reused.
            var node = id is null ? null : RohEintrag(id);
            if (node is null)
            {
                id = Krypto.NeueId();
                neu["art"] ??= "login";
                if (!string.IsNullOrEmpty((string?)neu["passwort"])) neu["pw_geaendert"] = jetzt;
                node = new JsonObject { ["id"] = id, ["rev"] = 0L, ["erstellt"] = jetzt };
                Roh.Add(node);
            }
            else
            {
                // Fields missing from neu are copied over from the cached old version. A form that
                // omits the history or any other field therefore keeps it.
                var alt = klar.GetValueOrDefault(id!) ?? new JsonObject();
                // Felder, die die Oberflaeche nicht kennt, bleiben erhalten.
                foreach (var (schl, wert) in alt)
                    if (!neu.ContainsKey(schl)) neu[schl] = wert?.DeepClone();
                var pwAlt = (string?)alt["passwort"] ?? "";
                var pwNeu = (string?)neu["passwort"] ?? "";
                // Example: the old password "a" is replaced by "b". A history row with "a" is
                // inserted at the front, dated from the old pw_geaendert, else the creation time,
                // else now, with bis set to now. Past twenty rows the oldest one at the end is
                // dropped. Clearing the password to empty also counts as a change.
                if (pwAlt != "" && pwAlt != pwNeu)
                {
                    var verlauf = (neu["verlauf"] as JsonArray) ?? new JsonArray();
                    neu["verlauf"] = verlauf;
                    verlauf.Insert(0, new JsonObject
                    {
                        ["passwort"] = pwAlt,
                        ["benutzer"] = (string?)alt["benutzer"] ?? "",
                        ["datum"] = (long?)alt["pw_geaendert"] ?? (long?)node["erstellt"] ?? jetzt,
                        ["bis"] = jetzt,
                    });
                    while (verlauf.Count > 20) verlauf.RemoveAt(verlauf.Count - 1);
                    neu["pw_geaendert"] = jetzt;
                }
            }
            // Encrypted after the node exists, because the choice of key depends on the node's
            // "schluessel" field.
            node["daten"] = VerschluesselnEintrag(node, neu);
            node["geaendert"] = jetzt;
            node["lokal"] = true;
            // Saving under the id of a tombstone brings that row back to life.
            node.Remove("geloescht");
            // The cache gets its own copy, so later changes to the caller's object do not reach
            // it.
            klar[id!] = (JsonObject)neu.DeepClone();
        }
        Sichern();
        return id!;
    }

    /// <summary>Aendert einen geteilten Eintrag mit dem eigenen privaten
    /// Schluessel und markiert ihn als lokal geaendert. fehler ist der
    /// Fehlergrund oder null.</summary>
    public bool GeteiltAendern(string id, JsonObject neu, out string? fehler)
    {
        fehler = null;
        lock (sperre)
        {
            // Only rows in the shared list qualify; own entries are refused with "nicht_gefunden".
            var n = (doc["geteilt"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(x => x["id"]?.GetValue<string>() == id);
            if (n is null) { fehler = "nicht_gefunden"; return false; }
            // Writing needs both the "schreiben" right and an unlocked private key. Anything else
            // gives "rechte".
            if ((string?)n["recht"] != "schreiben" || privat is null) { fehler = "rechte"; return false; }
            var alt = geteiltKlar.GetValueOrDefault(id) ?? new JsonObject();
            foreach (var (k, v) in alt)
                if (!neu.ContainsKey(k)) neu[k] = v?.DeepClone();
            // Stripped after the merge so that markers carried over from the old copy are removed
            // as well.
            foreach (var k in neu.Select(p => p.Key).Where(k => k.StartsWith('_')).ToList()) neu.Remove(k);
            // Failures in unwrapping or encryption are not caught here and reach the caller.
            var schl = Krypto.TeilenEntpacken(privat!, id, n["schluessel"]!.GetValue<string>());
            n["daten"] = Krypto.EintragVerschluesseln(schl, id, neu);
            n["lokal"] = true;
            n["geaendert"] = Zeit.Jetzt;
            geteiltKlar[id] = (JsonObject)neu.DeepClone();
        }
        Sichern();
        return true;
    }

    public void InPapierkorb(string id)
    {
        lock (sperre)
        {
            if (RohEintrag(id) is { } n)
            {
                // The entry stays in klar and keeps its data. Only the timestamp hides it from
                // normal lists, and an unknown id leaves the document unchanged but still saves.
                n["papierkorb"] = Zeit.Jetzt;
                n["lokal"] = true;
                n["aktion"] = "papierkorb";
            }
        }
        Sichern();
    }

    public void AusPapierkorb(string id)
    {
        lock (sperre)
        {
            if (RohEintrag(id) is { } n)
            {
                n.Remove("papierkorb");
                n["lokal"] = true;
                n["aktion"] = "wiederherstellen";
                // Unlike moving to the trash, restoring counts as a change and updates geaendert.
                n["geaendert"] = Zeit.Jetzt;
            }
        }
        Sichern();
    }

    /// <summary>Loescht einen Eintrag endgueltig. War er schon in der
    /// Cloud, bleibt ein Grabstein fuer den Abgleich zurueck.
    /// </summary>
    public void Endgueltig(string id)
    {
        lock (sperre)
        {
            var n = RohEintrag(id);
            // Returning inside the lock also skips Sichern, so an unknown id writes nothing.
            if (n is null) return;
            // Removing the entry from the cache first hides it at once, in either branch below.
            klar.Remove(id);
            // A missing rev reads as null, and the comparison is then false. Only an entry with a
            // positive rev in a vault with cloud settings leaves a tombstone; anything else is
            // removed outright.
            if ((long?)n["rev"] > 0 && Cloud is not null)
            {
                n["geloescht"] = true;
                n["lokal"] = true;
                n["aktion"] = "endgueltig";
                n.Remove("daten");          // Daten unnoetig
            }
            else Roh.Remove(n);
        }
        Sichern();
    }

    public int PapierkorbLeeren()
    {
        // Erst die ids einsammeln, dann loeschen - Endgueltig aendert die
        // Liste, ueber die wir gerade iterieren.
        var ids = Liste(mitPapierkorb: true).Where(k => k.Papierkorb is not null).Select(k => k.Id).ToList();
        foreach (var id in ids) Endgueltig(id);
        // Counts the ids that were found; each one is deleted and saved separately.
        return ids.Count;
    }

    /// <summary>Loescht Eintraege, die laenger als dreissig Tage im Papierkorb liegen.</summary>
    public void PapierkorbAufraeumen()
    {
        // Locked, Liste would find no decrypted entries, so the method exits early instead of
        // doing nothing slowly.
        if (!Offen) return;
        // 30 × 24 × 3600 = 2,592,000 seconds. An entry trashed exactly at the limit stays; only
        // older ones are deleted.
        long grenze = Zeit.Jetzt - 30L * 24 * 3600;
        foreach (var k in Liste(mitPapierkorb: true)
                          .Where(k => k.Papierkorb is { } t && t < grenze).ToList())
            Endgueltig(k.Id);
    }

    /// <summary>(hinzugekommen, doppelt). Eintraege, die schon im Tresor
    /// liegen, werden uebersprungen.</summary>
    public (int, int) Hinzufuegen(IEnumerable<JsonObject> eintraege)
    {
        AnlassSicherung("import");
        int neu = 0, doppelt = 0;
        // Duplicate keys come from Alle, which leaves the trash out, so an import matching a
        // trashed entry is added again. Shared entries do count.
        var vorhanden = new HashSet<string>(Alle().Select(x => Schluesselwort(x.Klartext)));
        lock (sperre)
        {
            _ = Schluessel;
            long jetzt = Zeit.Jetzt;
            foreach (var e in eintraege)
            {
                var schl = Schluesselwort(e);
                // Add returns false for a key that is already present, so duplicates inside the
                // same import are counted as well.
                if (!vorhanden.Add(schl)) { doppelt++; continue; }   // schon im Tresor
                var id = Krypto.NeueId();
                // Changes the objects that were passed in: the default type and the password date
                // are written into the caller's objects.
                e["art"] ??= "login";
                if (!string.IsNullOrEmpty((string?)e["passwort"]) && e["pw_geaendert"] is null) e["pw_geaendert"] = jetzt;
                var node = new JsonObject
                {
                    ["id"] = id, ["rev"] = 0L, ["erstellt"] = jetzt, ["geaendert"] = jetzt, ["lokal"] = true,
                };
                // The new node has no own wrapped key, so its data is encrypted with the vault
                // key.
                node["daten"] = VerschluesselnEintrag(node, e);
                Roh.Add(node);
                klar[id] = (JsonObject)e.DeepClone();
                neu++;
            }
        }
        // An import made only of duplicates writes nothing, but the snapshot above was still
        // taken.
        if (neu > 0) Sichern();
        return (neu, doppelt);
    }

    public static string Schluesselwort(JsonObject e)
    {
        string host(string u)
        {
            u = (u ?? "").Trim().ToLowerInvariant();
            if (Uri.TryCreate(u.Contains("://") ? u : "https://" + u, UriKind.Absolute, out var v))
                u = v.Host.StartsWith("www.") ? v.Host[4..] : v.Host;
            return u;
        }
        var url = (string?)e["url"] ?? "";
        // The password is compared exactly, not trimmed or lowercased. The \x01 separator keeps
        // neighbouring fields from running into each other.
        return string.Join("\x01",
            url != "" ? host(url) : ((string?)e["name"] ?? "").Trim().ToLowerInvariant(),
            ((string?)e["benutzer"] ?? "").Trim().ToLowerInvariant(),
            (string?)e["passwort"] ?? "",
            (string?)e["art"] ?? "login");
    }
    #endregion

    #region Sicherungsdateien (unabhängig vom laufenden Tresor)

    /// <summary>Schreibt den verschluesselten Tresor als Sicherungsdatei
    /// in den Zielordner.</summary>
    public string SicherungNach(string zielOrdner)
    {
        Directory.CreateDirectory(zielOrdner);
        var datei = Path.Combine(zielOrdner, "LANVEDOR-Passwortmanager-Sicherung-" +
                                 DateTime.Now.ToString("yyyy-MM-dd-HHmm") + Endung);
        // Writes the document as stored, with encrypted data, so this also works while the vault
        // is locked. A second backup in the same minute overwrites the first.
        lock (sperre) File.WriteAllText(datei, doc.ToJsonString());
        return datei;
    }

    /// <summary>Prueft eine Sicherungsdatei mit ihrem Passwort und zaehlt die Eintraege.</summary>
    public static (bool Ok, int Anzahl, string Fehler) SicherungPruefen(string datei, string passwort)
    {
        try
        {
            var d = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
            if (d["kopf"] is not JsonObject k) return (false, 0, "keine_sicherung");
            // Opens the backup's own header with its password and zeroes the key straight away.
            // Nothing of the running vault is touched.
            CryptographicOperations.ZeroMemory(Krypto.Entsperren(k, passwort));
            // Counts everything except tombstones, so entries in the trash count too.
            int n = d["eintraege"] is JsonArray l ? l.OfType<JsonObject>().Count(e => (bool?)e["geloescht"] != true) : 0;
            return (true, n, "");
        }
        catch (CryptographicException) { return (false, 0, "passwort"); }
        catch { return (false, 0, "datei"); }
    }

    /// <summary>Ersetzt den Tresor durch eine Sicherung. Die
    /// Cloud-Einstellungen bleiben, wenn die Sicherung keine hat.</summary>
    public bool SicherungEinspielen(string datei, string passwort)
    {
        if (!SicherungPruefen(datei, passwort).Ok) return false;
        AnlassSicherung("einspielen");
        var quelle = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
        // The cloud settings are copied before doc is replaced. They are put back only if the
        // backup has none of its own.
        var cloud = doc["cloud"]?.DeepClone();
        lock (sperre)
        {
            doc = quelle;
            if (cloud is not null && quelle["cloud"] is null) doc["cloud"] = cloud;
            // Every entry is marked as changed on this device.
            foreach (var n in Roh.OfType<JsonObject>()) n["lokal"] = true;
        }
        // Drops the old key and caches, because they belong to the replaced vault.
        Sperren();
        // Ab jetzt gilt das Passwort der Sicherung.
        var schl = Krypto.Entsperren(Kopf, passwort);
        Oeffnen(schl);
        Sichern();
        return true;
    }

    /// <summary>(hinzugekommen, doppelt) - entsperrt mit dem Passwort, das die Datei schuetzt.</summary>
    public (int, int) SicherungZusammenfuehren(string datei, string passwort)
    {
        var d = JsonNode.Parse(File.ReadAllText(datei))!.AsObject();
        // Uses the backup's own key, which is separate from the running vault's key. A wrong
        // password or bad file throws to the caller.
        var schl = Krypto.Entsperren((JsonObject)d["kopf"]!, passwort);
        var liste = new List<JsonObject>();
        foreach (var n in (d["eintraege"] as JsonArray) ?? new JsonArray())
            if (n is JsonObject e && !((bool?)e["geloescht"] == true) && e["papierkorb"] is null)
                try
                {
                    var id = (string?)e["id"]!;
                    var pw = (string?)e["schluessel"];
                    // Same key choice as EntschluesselnEintrag, but based on the backup's key.
                    var s = string.IsNullOrEmpty(pw) ? schl : Krypto.SchluesselEntpacken(schl, id, pw);
                    liste.Add(Krypto.EintragEntschluesseln(s, id, (string?)e["daten"]!));
                }
                catch { }
        CryptographicOperations.ZeroMemory(schl);
        // Hinzufuegen gives the entries new ids and drops duplicates, so merging the same backup
        // twice adds nothing the second time.
        return Hinzufuegen(liste);
    }
    #endregion

    #region Zugriff für die Cloud-Verwaltung

    /// <summary>
    /// Gives cloud code the lock and the live caches. Whoever changes them must hold Sperre,
    /// because nothing else synchronises these dictionaries.
    /// </summary>
    internal object Sperre => sperre;
    internal Dictionary<string, JsonObject> Klar => klar;
    internal Dictionary<string, JsonObject> GeteiltKlar => geteiltKlar;
    internal byte[]? Privat { get => privat; set => privat = value; }

    internal void Ersetzen(JsonObject neuesDokument, byte[] neuerSchluessel)
    {
        // Oeffnen sets the key again and rebuilds the caches from the new document. The array
        // passed in belongs to the vault from now on and is zeroed by Sperren.
        lock (sperre) { doc = neuesDokument; roh = neuerSchluessel; }
        Oeffnen(neuerSchluessel);
        Sichern();
    }

    /// <summary>
    /// Null removes the key. Neither a save nor Geaendert follows, so the caller must call Sichern
    /// if the change should persist.
    /// </summary>
    internal void DokumentSetzen(string k, JsonNode? v)
    {
        lock (sperre)
        {
            if (v is null) doc.Remove(k);
            else doc[k] = v;
        }
    }

    internal void Entschluesseln()
    {
        // Rebuilds both caches from the current document, for example after cloud code has changed
        // rows directly.
        lock (sperre) AllesEntschluesseln();
    }
    #endregion
}
