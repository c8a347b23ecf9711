/*
 * Converts password entries between files exported by other programs and the program's internal
 * JsonObject form, and writes such entries back out. Datei picks a reader from the file extension
 * or the first non-space character and hands the text to KeePassXml, Json or Csv. Each reader
 * returns an Ergebnis holding the entries, a format label and a count of skipped rows. Csv maps
 * header names to internal keys through the Spalten alias table, and the readers fill a shared set
 * of keys: art, name, url, benutzer, passwort and notiz, plus optional totp, ordner, favorit, tags
 * and felder. CsvExport, JsonExport and KeePassXmlExport read those same keys, so an entry from
 * any reader can be written in any of the three formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace AlroVan.Kern;

/// <summary>
/// Einlesen und Ausschreiben von Eintraegen. Eingelesen wird, was ein anderer
/// Passwortmanager ausgibt; ausgeschrieben wird das in CSV (spaltengetreu),
/// JSON und KeePass-XML. Alle Formate laufen ueber die internen Felder.
/// </summary>
public static class Import
{
    /// <summary>
    /// Result of one import. Eintraege are newly built or deep-cloned objects and Format labels the
    /// detected source. Uebersprungen counts CSV rows dropped as empty, or every row when the CSV
    /// cannot be mapped at all; the JSON and XML readers always report 0.
    /// </summary>
    public sealed record Ergebnis(List<JsonObject> Eintraege, string Format, int Uebersprungen);

    /// <summary>Spalten und die Namen, unter denen sie anderswo heissen.</summary>
    private static readonly Dictionary<string, string[]> Spalten = new()
    {
        ["name"] = ["name", "title", "titel", "label", "account", "bezeichnung", "eintrag"],
        ["url"] = ["url", "login_uri", "website", "web site", "webseite", "adresse", "origin",
            "hostname", "uri", "login url", "urls"],
        ["benutzer"] = ["username", "login_username", "user", "benutzer", "benutzername",
            "login name", "login", "email", "e-mail", "user name"],
        ["passwort"] = ["password", "login_password", "passwort", "kennwort", "pass"],
        ["notiz"] = ["note", "notes", "notiz", "notizen", "comments", "kommentar", "extra", "notes_plain"],
        ["totp"] = ["totp", "login_totp", "otpauth", "otp", "2fa", "one-time password", "otp secret", "totp secret"],
        ["ordner"] = ["folder", "ordner", "grouping", "group", "gruppe", "category", "kategorie", "pfad", "path"],
        ["favorit"] = ["favorite", "favourite", "fav", "favorit"],
        ["tags"] = ["tags", "schlagworte"],
        ["art"] = ["type", "typ"],
    };

    // ----------------------------------------------------------------- Datei

    public static Ergebnis Datei(string pfad)
    {
        // Strips a leading byte-order mark so that neither the first CSV header cell nor the '<',
        // '{' and '[' checks below see it.
        var text = File.ReadAllText(pfad, Encoding.UTF8).TrimStart('\uFEFF');
        var erw = Path.GetExtension(pfad).ToLowerInvariant();
        // XML is tested first, so a .json file whose text starts with '<' is still parsed as XML.
        if (erw == ".xml" || text.TrimStart().StartsWith("<"))
            return KeePassXml(text);
        if (erw == ".json" || text.TrimStart().StartsWith("{") || text.TrimStart().StartsWith("["))
            return Json(text);
        // Anything else is read as CSV, including an empty file, which yields no entries and the
        // label "csv".
        return Csv(text);
    }

    // ------------------------------------------------------------------- CSV

    /// <summary>
    /// Zerlegt die CSV in Zeilen und Zellen. Trennzeichen ist das, das in der
    /// ersten Zeile ausserhalb von Anfuehrungszeichen am haeufigsten vorkommt.
    /// </summary>
    public static List<List<string>> CsvZeilen(string text)
    {
        var erste = text.Split('\n')[0];
        // Only the first physical line decides the delimiter. OrderByDescending is stable, so
        // ties, including no hits at all, fall to the listed order comma, semicolon, tab. For
        // example, a;b;c,d has two semicolons and one comma, so ';' is picked.
        var trenn = new[] { ',', ';', '\t' }
            .OrderByDescending(c => AusserhalbZaehlen(erste, c)).First();

        var zeilen = new List<List<string>>();
        var zeile = new List<string>();
        var zelle = new StringBuilder();
        // imZitat is true inside a quoted section; delimiters, CR and LF met there are kept as
        // cell text.
        var imZitat = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (imZitat)
            {
                if (ch == '"')
                {
                    // Two quotes in a row inside a section stand for one literal quote, so the
                    // second is skipped; a single quote ends the section.
                    if (i + 1 < text.Length && text[i + 1] == '"') { zelle.Append('"'); i++; }
                    else imZitat = false;
                }
                else zelle.Append(ch);
                continue;
            }
            // A quote outside a section opens one wherever it appears in a cell, and the quote
            // itself is not kept.
            if (ch == '"') { imZitat = true; continue; }
            if (ch == trenn) { zeile.Add(zelle.ToString()); zelle.Clear(); continue; }
            // CR is dropped outside quotes so that CRLF line ends split rows the same way LF alone
            // does.
            if (ch == '\r') continue;
            if (ch == '\n')
            {
                zeile.Add(zelle.ToString()); zelle.Clear();
                // A line that produced one empty cell is not a row; a line of bare delimiters such
                // as ",," still counts as one.
                if (zeile.Count > 1 || zeile[0] != "") zeilen.Add(zeile);
                zeile = new List<string>();
                continue;
            }
            zelle.Append(ch);
        }
        // Flushes the last row when the text does not end with a newline, applying the same
        // blank-line rule.
        zeile.Add(zelle.ToString());
        if (zeile.Count > 1 || zeile[0] != "") zeilen.Add(zeile);
        return zeilen;
    }

    /// <summary>
    /// Counts c outside quotes, flipping the state on every quote, so a doubled quote flips twice
    /// and leaves the state as it was.
    /// </summary>
    private static int AusserhalbZaehlen(string s, char c)
    {
        var n = 0; var zitat = false;
        foreach (var ch in s)
        {
            if (ch == '"') zitat = !zitat;
            else if (!zitat && ch == c) n++;
        }
        return n;
    }

    public static Ergebnis Csv(string text)
    {
        var zeilen = CsvZeilen(text);
        // Empty or all-blank text has no rows and gives an empty result.
        if (zeilen.Count < 1) return new Ergebnis([], "csv", 0);
        // Header cells are trimmed and lowercased so they can match the Spalten spellings.
        var kopf = zeilen[0].Select(h => h.Trim().ToLowerInvariant()).ToList();

        // Spalten in unserer Reihenfolge zuordnen; jede Spalte nur einmal.
        var index = new Dictionary<string, int>();
        // The ContainsKey check stops each key at its first match; with the header login,email,
        // benutzer takes column 0 and email becomes neither a mapping nor a custom field.
        foreach (var (intern, namen) in Spalten)
            for (var i = 0; i < kopf.Count && !index.ContainsKey(intern); i++)
                if (namen.Contains(kopf[i])) index[intern] = i;

        // The label is picked from marker headers in this order and only names the source; it does
        // not change how the columns are mapped.
        var format =
            // Bitwarden-Export: id;folder;favorite;type;name;note;fields;reprompt;...;login_uri...
            kopf.Contains("login_uri") ? "Bitwarden" :
            // Firefox: httpRealm, formActionOrigin
            kopf.Contains("httprealm") ? "Firefox" :
            // LastPass: grouping, extra
            kopf.Contains("grouping") ? "LastPass" :
            kopf.Contains("otpauth") ? "1Password" :
            kopf.Contains("login name") || kopf.Contains("web site") ? "KeePass" :
            kopf.SequenceEqual(["name", "url", "username", "password", "note"]) ||
            kopf.SequenceEqual(["name", "url", "username", "password"]) ? "Chrome/Edge" :
            "CSV";

        // anfang is the first data row; 1 skips the header row.
        var anfang = 1;
        // CSV ohne erkennbare Ueberschrift: nach der festen Reihenfolge nehmen
        // name,url,username,password,note - so schreibt es dieses Programm selbst.
        if (!index.ContainsKey("passwort"))
        {
            // With no password header, a first row of at least four cells is taken as data in the
            // fixed order name, url, username, password and optional note. A shorter row rejects
            // the file, and every row is counted as skipped.
            if (zeilen[0].Count >= 4)
            {
                index = new() { ["name"] = 0, ["url"] = 1, ["benutzer"] = 2, ["passwort"] = 3 };
                if (zeilen[0].Count >= 5) index["notiz"] = 4;
                anfang = 0;
                format = "CSV ohne Überschrift";
            }
            else return new Ergebnis([], format, zeilen.Count);
        }

        // liste gathers the built entries and leer counts rows dropped as empty.
        var liste = new List<JsonObject>();
        var leer = 0;

        // Spalten, die keiner internen Spalte zugeordnet und nicht unwichtig sind,
        // kommen als eigene Felder mit.
        var fremde = Enumerable.Range(0, kopf.Count)
            .Where(i => !index.ContainsValue(i) && !Unwichtig(kopf[i])).ToList();

        // fremde columns are named from zeilen[0]; in the headerless case that row is data, so
        // cells past the fixed columns are named after its values.
        for (var z = anfang; z < zeilen.Count; z++)
        {
            var row = zeilen[z];
            // S returns the trimmed cell for a mapped key; an unmapped key or a row too short for
            // the column yields "" instead of throwing.
            string S(string f) => index.TryGetValue(f, out var i) && i < row.Count ? row[i].Trim() : "";

            var e = new JsonObject();
            var art = S("art").ToLowerInvariant();
            // Both words and the digits 2, 3 and 4 are accepted, the same numbering Json applies
            // to an item's type field. Anything else, including an empty cell, becomes login.
            if (art == "note" || art == "securenote" || art == "secure note" || art == "2") e["art"] = "notiz";
            else if (art == "card" || art == "3") e["art"] = "karte";
            else if (art == "identity" || art == "4") e["art"] = "person";
            else e["art"] = "login";

            var url = S("url");
            var name = S("name");
            if (name == "" && url != "") name = HostName(url);
            // A row is dropped only if name (after the host fallback), username, password and note
            // are all empty, so a row holding only a URL is kept and named after its host.
            if (name == "" && S("benutzer") == "" && S("passwort") == "" && S("notiz") == "") { leer++; continue; }

            // The placeholder is used only when both name and URL are empty but a username,
            // password or note is present.
            e["name"] = name == "" ? "Ohne Namen" : name;
            // Mehrere URLs an einem Eintrag trennen manche Anbieter mit Komma.
            e["url"] = url.Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
            // Cells are trimmed, so leading or trailing spaces in a password are not kept.
            e["benutzer"] = S("benutzer");
            e["passwort"] = S("passwort");
            // Literal backslash-n sequences in notes become real line breaks.
            e["notiz"] = S("notiz").Replace("\\n", "\n");
            if (S("totp") is { Length: > 0 } t) e["totp"] = t;
            // Folder paths get forward slashes and lose outer slashes, so \Privat\Bank\ becomes
            // Privat/Bank.
            if (S("ordner") is { Length: > 0 } o) e["ordner"] = o.Replace('\\', '/').Trim('/');
            var fav = S("favorit").ToLowerInvariant();
            // Any other value, including empty, leaves favorit unset rather than writing false.
            if (fav is "1" or "true" or "yes" or "ja" or "x") e["favorit"] = true;
            // Tags split on comma or semicolon, and each piece is trimmed.
            if (S("tags") is { Length: > 0 } ta) e["tags"] = new JsonArray(
                ta.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(x => (JsonNode)x.Trim()).ToArray());

            var felder = new JsonArray();
            foreach (var i in fremde)
            {
                // Empty custom cells, and cells missing from a short row, produce no field.
                if (i >= row.Count || row[i].Trim() == "") continue;
                // The field name keeps the header cell's original spelling from zeilen[0], not the
                // lowercased kopf.
                felder.Add(new JsonObject
                {
                    ["name"] = zeilen[0][i].Trim(),
                    ["wert"] = row[i].Trim(),
                    ["typ"] = "text",
                    ["geheim"] = false,
                });
            }
            // felder is added only when non-empty, so entries without extra columns have no felder
            // key.
            if (felder.Count > 0) e["felder"] = felder;

            liste.Add(e);
        }
        // leer reports the rows dropped as empty.
        return new Ergebnis(liste, format, leer);
    }

    /// <summary>
    /// Spalten, die keine Eintragsdaten sind: Verwaltungsfelder, Zeitstempel
    /// und Kennungen, die Anbieter mit ausgeben.
    /// </summary>
    private static bool Unwichtig(string spalte) => spalte is
        // Verwaltungsfelder von Chrome, Firefox, Bitwarden und aehnlichen
        "guid" or "uuid" or "icon" or "timecreated" or "timelastused" or "timepasswordchanged" or
        "formactionorigin" or "httprealm" or "usernamefield" or "passwordfield" or
        // und das, was die Anbieter an Zeitstempeln und Kennungen anhaengen
        "last modified" or "creation time" or "reprompt" or "archived" or "modified" or
        "id" or "created" or "updated" or "expires" or "edited" or "last modification time";

    public static string HostName(string url)
    {
        try
        {
            var h = new Uri(url.Contains("://") ? url : "https://" + url).Host;
            return h.StartsWith("www.") ? h[4..] : h;
        }
        catch { return url; }
    }

    // ------------------------------------------------------------------ JSON

    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = true,
        // Unicode bleibt Unicode; die Umlaute landen nicht als \u00FC in der Datei.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Tries three shapes in order: the program's own export, a bare array of entries, and an
    /// object with items and folders. Any other valid JSON gives no entries and the label "JSON",
    /// while invalid JSON throws from JsonNode.Parse.
    /// </summary>
    public static Ergebnis Json(string text)
    {
        var doc = JsonNode.Parse(text)!;
        var liste = new List<JsonObject>();

        // Eigenes Format: {"lanvedor": ..., "eintraege": [...]}
        if (doc is JsonObject o && o["lanvedor"] is not null && o["eintraege"] is JsonArray eigene)
        {
            // Deep clones detach each entry from the parsed document, since a JsonNode that still
            // has a parent cannot be added to another.
            foreach (var item in eigene.OfType<JsonObject>())
            {
                var k = (JsonObject)item.DeepClone();
                k.Remove("id"); // neue Kennung vergibt die Sammlung selbst
                liste.Add(k);
            }
            return new Ergebnis(liste, "AlroVan", 0);
        }
        // Nur ein Eintrag oder eine Liste davon
        if (doc is JsonArray einzelne && einzelne.OfType<JsonObject>().All(x => x["passwort"] is not null || x["benutzer"] is not null))
        {
            // All() is true for an empty array, so [] ends up here with no entries; if any object
            // lacks both passwort and benutzer, the whole array falls through.
            foreach (var item in einzelne.OfType<JsonObject>())
            {
                var k = (JsonObject)item.DeepClone();
                k.Remove("id");
                liste.Add(k);
            }
            return new Ergebnis(liste, "AlroVan", 0);
        }
        // Bitwarden: {"items": [...], "folders": [...]}
        if (doc is JsonObject bw && bw["items"] is JsonArray items)
        {
            // A missing folders array counts as empty; folder ids map to names, and a null id is
            // stored under "".
            var ordner = bw["folders"] as JsonArray ?? new JsonArray();
            var ordnerName = ordner.OfType<JsonObject>().ToDictionary(f => (string?)f["id"] ?? "", f => (string?)f["name"] ?? "");

            foreach (var item in items.OfType<JsonObject>())
            {
                var e = new JsonObject { ["name"] = (string?)item["name"] ?? "", ["notiz"] = (string?)item["notes"] ?? "" };
                // A missing type counts as 1, which maps to login like any unknown number.
                var typ = (int?)item["type"] ?? 1;
                e["art"] = typ switch { 2 => "notiz", 3 => "karte", 4 => "person", _ => "login" };

                // Only items with a login object get username, password, totp and URLs; other
                // items keep name, note, type and fields.
                if (item["login"] is JsonObject l)
                {
                    e["benutzer"] = (string?)l["username"] ?? "";
                    e["passwort"] = (string?)l["password"] ?? "";
                    if ((string?)l["totp"] is { Length: > 0 } t) e["totp"] = t;
                    var uris = (l["uris"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Select(u => (string?)u["uri"] ?? "").Where(u => u != "").ToList();
                    // The first non-empty URI becomes url and the rest go to urls; three URIs give
                    // url = first and urls = [second, third].
                    e["url"] = uris.FirstOrDefault() ?? "";
                    if (uris.Count > 1) e["urls"] = new JsonArray(uris.Skip(1).Select(u => (JsonNode)u).ToArray());
                }
                if ((bool?)item["favorite"] == true) e["favorit"] = true;
                // The folder is set only when folderId resolves to a non-empty name; unknown ids
                // are ignored.
                if ((string?)item["folderId"] is { } fid && ordnerName.TryGetValue(fid, out var fname) && fname != "") e["ordner"] = fname;

                var felder = new JsonArray();
                // Custom field type 1 is marked secret, and every other type becomes text.
                foreach (var f in (item["fields"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    felder.Add(new JsonObject
                    {
                        ["name"] = (string?)f["name"] ?? "",
                        ["wert"] = (string?)f["value"] ?? "",
                        ["typ"] = (int?)f["type"] == 1 ? "geheim" : "text",
                        ["geheim"] = (int?)f["type"] == 1,
                    });
                // Karten und Personalien: ebenfalls nach Namenspaaren ueberfuehren.
                foreach (var teil in new[] { "card", "identity" })
                    if (item[teil] is JsonObject sub)
                        foreach (var (k, v) in sub)
                            if (v is JsonValue && v.ToString() is { Length: > 0 } wert)
                                felder.Add(new JsonObject { ["name"] = k, ["wert"] = wert, ["typ"] = k is "number" or "code" ? "geheim" : "text", ["geheim"] = k is "number" or "code" });
                // Custom fields and the flattened card and identity values share one list. Only
                // scalar, non-empty properties of those sub-objects are taken, and number and code
                // are marked secret.
                if (felder.Count > 0) e["felder"] = felder;
                liste.Add(e);
            }
            return new Ergebnis(liste, "Bitwarden", 0);
        }
        // Valid JSON in no known shape yields an empty list with the label "JSON".
        return new Ergebnis(liste, "JSON", 0);
    }

    // --------------------------------------------------------------- KeePass

    public static Ergebnis KeePassXml(string text)
    {
        // Malformed XML throws from XDocument.Parse.
        var xml = XDocument.Parse(text);
        var liste = new List<JsonObject>();
        // Only groups directly under the document element's Root child are walked; without Root
        // the result is empty.
        var root = xml.Root?.Element("Root")?.Elements("Group") ?? Enumerable.Empty<XElement>();

        // Gruppe is a local function that appends to liste, so the list is complete by the time of
        // the return below.
        foreach (var g in root) Gruppe(g, "");
        return new Ergebnis(liste, "KeePass", 0);

        void Gruppe(XElement g, string pfad)
        {
            var name = g.Element("Name")?.Value ?? "";
            // Group names are joined with '/', the same ordner form the CSV reader and
            // KeePassXmlExport use.
            var mitPfad = pfad == "" ? name : pfad + "/" + name;
            // Die oberste Ebene heisst meist wie die Datenbank; Papierkorb und
            // "Recycle Bin" nehmen die Eintraege nicht mit.
            if (pfad == "" && g.Parent?.Name == "Root") mitPfad = "";

            foreach (var e in g.Elements("Entry"))
            {
                // Each String element becomes a key/value pair; a missing Key or Value element
                // turns into an empty string.
                var feldmap = e.Elements("String")
                    .ToDictionary(v => v.Element("Key")?.Value ?? "", v => v.Element("Value")?.Value ?? "");
                // art comes from the type key that KeePassXmlExport writes for non-login entries,
                // and defaults to login.
                var obj = new JsonObject
                {
                    ["art"] = feldmap.GetValueOrDefault("LANVEDOR-Art", "login"),
                    ["name"] = feldmap.GetValueOrDefault("Title", ""),
                    ["benutzer"] = feldmap.GetValueOrDefault("UserName", ""),
                    ["passwort"] = feldmap.GetValueOrDefault("Password", ""),
                    ["url"] = feldmap.GetValueOrDefault("URL", ""),
                    ["notiz"] = feldmap.GetValueOrDefault("Notes", ""),
                };
                // Entries in the top-level group get no folder; a path equal to a recycle-bin name
                // also gets none.
                if (mitPfad != "" && !mitPfad.Equals("Recycle Bin", StringComparison.OrdinalIgnoreCase)
                    && !mitPfad.Equals("Papierkorb", StringComparison.OrdinalIgnoreCase))
                    obj["ordner"] = mitPfad;
                // otp wins over TimeOtp-Secret-Base32 when both are present.
                if (feldmap.TryGetValue("otp", out var otp) && otp != "") obj["totp"] = otp;
                else if (feldmap.TryGetValue("TimeOtp-Secret-Base32", out var geheim) && geheim != "") obj["totp"] = geheim;

                // Auto-Type: Tastensequenz und das Fenster, fuer das sie gilt.
                // Die Platzhalter {USERNAME}/{PASSWORD} werden in die eigenen uebersetzt.
                var at = e.Element("AutoType");
                if (at?.Element("DefaultSequence")?.Value is { Length: > 0 } seq)
                    obj["autotype"] = seq.Replace("{USERNAME}", "{BENUTZER}").Replace("{PASSWORD}", "{PASSWORT}");
                if (at?.Element("Association")?.Element("Window")?.Value is { Length: > 0 } fenster)
                    obj["fenster"] = fenster;

                var felder = new JsonArray();
                // Leftover non-empty strings become plain text fields; protected values are read
                // as ordinary text and not flagged secret.
                foreach (var (k, v) in feldmap)
                {
                    if (k is "Title" or "UserName" or "Password" or "URL" or "Notes" or "otp" or "LANVEDOR-Art") continue;
                    if (k.StartsWith("TimeOtp")) continue;
                    if (v == "") continue;
                    felder.Add(new JsonObject { ["name"] = k, ["wert"] = v, ["typ"] = "text", ["geheim"] = false });
                }
                if (felder.Count > 0) obj["felder"] = felder;

                // Same URL-host fallback for the name as in the CSV reader.
                if ((string)obj["name"]! == "" && (string)obj["url"]! != "") obj["name"] = HostName((string)obj["url"]!);
                liste.Add(obj);
            }
            // Subgroups named like a recycle bin are skipped together with everything under them;
            // other subgroups recurse with this group's path as prefix.
            foreach (var sub in g.Elements("Group"))
            {
                var n = sub.Element("Name")?.Value ?? "";
                if (n.Equals("Recycle Bin", StringComparison.OrdinalIgnoreCase) || n.Equals("Papierkorb", StringComparison.OrdinalIgnoreCase)) continue;
                Gruppe(sub, mitPfad);
            }
        }
    }

    // ----------------------------------------------------------- Ausschreiben

    public static string CsvExport(IEnumerable<JsonObject> eintraege)
    {
        // Every header name is a Spalten alias, so Csv reads this output back with all eight
        // columns mapped and favorite "1" restored as true.
        var s = new StringBuilder("name,url,username,password,note,totp,folder,favorite\r\n");
        foreach (var e in eintraege)
            // Jedes Feld in Anfuehrungszeichen; Zeilenumbrueche in Notizen bleiben im Feld.
            s.Append(string.Join(",", new[]
            {
                CsvZelle((string?)e["name"]), CsvZelle((string?)e["url"]), CsvZelle((string?)e["benutzer"]),
                CsvZelle((string?)e["passwort"]), CsvZelle((string?)e["notiz"]), CsvZelle((string?)e["totp"]),
                CsvZelle((string?)e["ordner"]), (bool?)e["favorit"] == true ? "1" : "0",
            })).Append("\r\n");
        // Rows end in CRLF; line breaks inside notes stay within their quoted cells.
        return s.ToString();
    }

    /// <summary>
    /// The "lanvedor" key is what Json() checks for. Ids stay in the file and are removed on
    /// import. The timestamp makes every export differ.
    /// </summary>
    public static string JsonExport(IEnumerable<JsonObject> eintraege) =>
        new JsonObject
        {
            ["lanvedor"] = "alrovan",
            ["version"] = 1,
            ["exportiert"] = DateTimeOffset.Now.ToString("o"),
            ["eintraege"] = new JsonArray(eintraege.Select(e => e.DeepClone()).ToArray()),
        }.ToJsonString(JsonOptionen);

    /// <summary>
    /// KeePass-XML: gaengige Felder als Klartext, Passwort, TOTP und geheime
    /// Felder als geschuetzte Felder.
    /// </summary>
    public static string KeePassXmlExport(IEnumerable<JsonObject> eintraege)
    {
        // blatt is the top-level group. Entries without a folder go straight into it, and
        // KeePassXml drops its name as a folder on re-import.
        var blatt = new XElement("Group", new XElement("UUID", Convert.ToBase64String(Guid.NewGuid().ToByteArray())), new XElement("Name", "LANVEDOR Passwortmanager"));
        // Groups are cached by full path, case-insensitively, so Bank and bank share one group.
        var gruppen = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase) { [""] = blatt };

        // Builds missing ancestors first: for A/B/C it ensures A and then A/B, adds C under A/B
        // and caches it.
        XElement Gruppe(string pfad)
        {
            if (gruppen.TryGetValue(pfad, out var vorhanden)) return vorhanden;
            var sep = pfad.LastIndexOf('/');
            var eltern = Gruppe(sep < 0 ? "" : pfad[..sep]);
            var neu = new XElement("Group",
                new XElement("UUID", Convert.ToBase64String(Guid.NewGuid().ToByteArray())),
                new XElement("Name", sep < 0 ? pfad : pfad[(sep + 1)..]));
            eltern.Add(neu);
            return gruppen[pfad] = neu;
        }

        foreach (var e in eintraege)
        {
            var art = (string?)e["art"] ?? "login";
            var entry = new XElement("Entry",
                new XElement("UUID", Convert.ToBase64String(Guid.NewGuid().ToByteArray())),
                KeyValue("Title", (string?)e["name"]),
                KeyValue("UserName", (string?)e["benutzer"] ?? (string?)e["inhaber"]),
                KeyValue("Password", (string?)e["passwort"], geschuetzt: true),
                KeyValue("URL", (string?)e["url"]),
                KeyValue("Notes", (string?)e["notiz"]));
            // The password and otp values are written as protected.
            if ((string?)e["totp"] is { Length: > 0 } t) entry.Add(KeyValue("otp", t, geschuetzt: true));

            // Alles andere als eigenes Feld.
            foreach (var (k, v) in e)
            {
                // Only non-empty top-level string values go out as extra keys; numbers, booleans,
                // arrays and objects such as felder, tags and urls are skipped here.
                if (v is not JsonValue jv || !jv.TryGetValue<string>(out var wert) || wert == "") continue;
                // These keys are already written above, handled further down, or left out.
                if (k is "art" or "url" or "name" or "totp" or "benutzer" or "passwort" or "notiz" or "ordner" or "id" or "favorit" or "inhaber" or "autotype" or "fenster") continue;
                // Keys starting with an underscore or ending in _geaendert are not exported.
                if (k.StartsWith("_") || k.EndsWith("_geaendert")) continue;
                // nummer, pruefnr, schluessel and pin are written as protected values.
                entry.Add(KeyValue(k, wert, geschuetzt: k is "nummer" or "pruefnr" or "schluessel" or "pin"));
            }
            // Named felder entries become strings, and typ "geheim" makes the value protected.
            if (e["felder"] is JsonArray fs)
                foreach (var f in fs.OfType<JsonObject>())
                    if ((string?)f["name"] is { Length: > 0 } k)
                        entry.Add(KeyValue(k, (string?)f["wert"], geschuetzt: (string?)f["typ"] == "geheim"));

            // Non-login types are kept under a custom key that KeePassXml reads back into art.
            if (art != "login") entry.Add(KeyValue("LANVEDOR-Art", art));

            // Auto-Type nur, wenn eine Tastensequenz oder ein Fenster hinterlegt ist.
            if ((string?)e["autotype"] is { Length: > 0 } || (string?)e["fenster"] is { Length: > 0 })
                entry.Add(new XElement("AutoType",
                    new XElement("Enabled", "True"),
                    new XElement("DataTransferObfuscation", "0"),
                    (string?)e["autotype"] is { Length: > 0 } at
                        ? new XElement("DefaultSequence", at.Replace("{BENUTZER}", "{USERNAME}").Replace("{PASSWORT}", "{PASSWORD}")) : null,
                    (string?)e["fenster"] is { Length: > 0 } fenster
                        ? new XElement("Association", new XElement("Window", fenster), new XElement("KeystrokeSequence", "")) : null));

            // The slash-trimmed folder path picks or creates the group; an empty path gives the
            // top-level group.
            Gruppe(((string?)e["ordner"] ?? "").Trim('/')).Add(entry);
        }

        var xml = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
            new XElement("KeePassFile",
                new XElement("Meta", new XElement("Generator", "LANVEDOR Passwortmanager"), new XElement("DatabaseName", "LANVEDOR Passwortmanager")),
                new XElement("Root", blatt)));
        var sw = new StringBuilder();
        using (var w = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 }))
            xml.Save(w);
        // An XmlWriter that writes to a StringBuilder declares utf-16 whatever Encoding says, so
        // the declaration is rewritten to utf-8 in the returned text.
        return sw.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
    }

    /// <summary>
    /// Always quotes and doubles inner quotes: say "hi" becomes "say ""hi"""; null becomes an empty
    /// quoted cell.
    /// </summary>
    internal static string CsvZelle(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Protected values carry ProtectInMemory="True"; a null value becomes empty text.
    /// </summary>
    internal static XElement KeyValue(string k, string? v, bool geschuetzt = false) => new("String",
        new XElement("Key", k),
        geschuetzt ? new XElement("Value", new XAttribute("ProtectInMemory", "True"), v ?? "") : new XElement("Value", v ?? ""));
}
