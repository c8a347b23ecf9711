/*
 * Ranks stored entries against an open window and expands a typing sequence for the chosen entry.
 * Suchen gives each entry the score of its strongest clue: title pattern 100, process 90, share
 * server 85, host 70, host word 55, name 45. Favourites get 3 more, and the results are sorted by
 * score, then by name. Muster supplies the title-pattern test. Folge turns a sequence with brace
 * placeholders into text, key and pause steps taken from the same entry JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlroVan.Kern;

/// <summary>Zuordnung zwischen offenem Fenster und gespeicherten Zugängen.</summary>
public static class Treffer
{
    /// <summary>Platzhaltermuster: *, ? oder reiner Text.</summary>
    public static bool Muster(string muster, string text)
    {
        // Blank patterns never match, so empty pieces of a fenster list score nothing.
        if (string.IsNullOrWhiteSpace(muster)) return false;
        if (!muster.Contains('*') && !muster.Contains('?'))
            return text.Contains(muster.Trim(), StringComparison.OrdinalIgnoreCase);
        // Wildcard patterns must match the whole text. "*Bank*" matches "My Bank - Login", but
        // "Bank*" fails on "Online Bank" because of the anchors.
        var re = "^" + Regex.Escape(muster.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(text, re, RegexOptions.IgnoreCase);
    }

    /// <summary>Gemeinsame Teile, die ohne Aussagekraft sind.</summary>
    private static readonly string[] Allgemein = {
        "com", "de", "net", "org", "www", "login", "app", "online", "my", "mein", "web",
        "portal", "account", "accounts", "secure", "auth", "sso", "id" };

    /// <summary>
    /// Clues do not add up, so Punkte is the best single clue score plus an optional favourite
    /// bonus of 3.
    /// </summary>
    public sealed record Kandidat(string Id, string Name, string Benutzer, int Punkte);

    public static List<Kandidat> Suchen(IEnumerable<(string Id, JsonObject Eintrag)> eintraege,
        string titel, string prozess, string extraText = null)
    {
        titel ??= "";
        // Both sides are lower-cased and stripped of ".exe", so a process "Notepad.EXE" equals a
        // programm entry "notepad".
        prozess = (prozess ?? "").ToLowerInvariant().Replace(".exe", "");
        // The host, server and name tests look at the title plus extraText, and a null extraText
        // only adds a trailing space.
        var text = titel + " " + extraText;
        var liste = new List<Kandidat>();
        foreach (var (id, e) in eintraege)
        {
            var art = (string)e["art"];
            // Entries of these kinds are skipped and never become candidates.
            if (art is "notiz" or "person" or "karte") continue;
            var p = 0;
            // Fenstertitel (enthält)
            var fenster = (string)e["fenster"];
            // The fenster value may hold several patterns separated by newlines or semicolons, and
            // each is tested against the title alone, not extraText.
            if (!string.IsNullOrEmpty(fenster))
                foreach (var einzeln in fenster.Split('\n', ';'))
                    if (Muster(einzeln, titel)) p = Math.Max(p, 100);
            // Prozessname
            var prog = (string)e["programm"];
            // The programm list splits on commas or semicolons and needs exact equality after
            // trimming.
            if (!string.IsNullOrEmpty(prog))
                foreach (var teil in prog.ToLowerInvariant().Replace(".exe", "").Split(',', ';').Select(x => x.Trim()))
                    if (teil == prozess) p = Math.Max(p, 90);
            // Adresse aus URL und Host
            var urls = new List<string>();
            if ((string)e["url"] is { Length: > 0 } url) urls.Add(url);
            if (e["urls"] is JsonArray ar)
                urls.AddRange(ar.Select(x => (string)x ?? "").Where(x => x != ""));
            foreach (var u in urls)
            {
                // An address that yields an empty host adds nothing, and its server check is
                // skipped too.
                var host = Import.HostName(u).ToLowerInvariant();
                if (host == "") continue;
                // Only UNC paths, which start with two backslashes, and smb: addresses get a
                // server name.
                var server = (u.StartsWith("\\\\") || u.StartsWith("smb:", StringComparison.OrdinalIgnoreCase))
                    ? Laufwerke.Server(Laufwerke.PfadNorm(u)).ToLowerInvariant() : "";
                if (server != "" && text.Contains(server, StringComparison.OrdinalIgnoreCase)) p = Math.Max(p, 85);
                // For example, the host "login.meinebank.de" is not in the title "Meinebank
                // Online". "login" is in Allgemein, "de" is too short, and "meinebank" matches as
                // a whole word, so the entry scores 55.
                if (text.Contains(host, StringComparison.OrdinalIgnoreCase)) p = Math.Max(p, 70);
                else if (host.Split('.').Where(t => t.Length >= 4 && !Allgemein.Contains(t)).ToList()
                    .Any(t => Regex.IsMatch(text, @"\b" + Regex.Escape(t) + @"\b", RegexOptions.IgnoreCase)))
                    p = Math.Max(p, 55);
            }
            // Name (als ganzes Wort im Fenstertitel)
            var name = (string)e["name"];
            // Names shorter than three characters are ignored. The name must stand between
            // non-word characters or the text ends, so "Post" matches "Post - Inbox" but not
            // "Postbank".
            if (name != null && name.Length >= 3 &&
                Regex.IsMatch(text, @"(^|\W)" + Regex.Escape(name.Trim()) + @"($|\W)", RegexOptions.IgnoreCase))
                p = Math.Max(p, 45);
            // A title-pattern hit on a favourite entry gives 103.
            if (p > 0)
                liste.Add(new Kandidat(id, (string)e["name"] ?? "", (string)e["benutzer"] ?? "",
                    p + ((bool?)e["favorit"] == true ? 3 : 0)));
        }
        return liste.OrderByDescending(k => k.Punkte).ThenBy(k => k.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Zerlegt eine Folge in Textstücke, Tasten und Pausen.</summary>
    public static List<(string Art, string Wert)> Folge(string folge, JsonObject e, Func<string> totp = null)
    {
        // An empty sequence means user name, Tab, password, Enter.
        if (string.IsNullOrWhiteSpace(folge)) folge = "{BENUTZER}{TAB}{PASSWORT}{ENTER}";
        var schritte = new List<(string, string)>();
        // The three alternatives are a braced placeholder, a run of text without "{", or a lone
        // "{" that opens no valid placeholder, so every character lands in some step.
        foreach (Match m in Regex.Matches(folge, @"\{([^{}]+)\}|[^{]+|\{"))
        {
            if (!m.Groups[1].Success) { schritte.Add(("text", m.Value)); continue; }
            var pl = m.Groups[1].Value.Trim().ToUpperInvariant();
            if (pl is "BENUTZER" or "USERNAME" or "USER") schritte.Add(("text", (string)e["benutzer"] ?? ""));
            else if (pl is "PASSWORT" or "PASSWORD") schritte.Add(("text", (string)e["passwort"] ?? ""));
            else if (pl == "URL") schritte.Add(("text", (string)e["url"] ?? ""));
            else if (pl is "TOTP" or "OTP" or "2FA") schritte.Add(("text", totp?.Invoke() ?? ""));
            else if (pl is "TAB" or "ENTER" or "DOWN" or "UP" or "LEFT" or "RIGHT" or "HOME" or "END"
                     or "BACKSPACE" or "ESC" or "SPACE" or "LEERTASTE") schritte.Add(("taste", pl == "LEERTASTE" ? "SPACE" : pl));
            else if (pl.StartsWith("DELAY ") || pl.StartsWith("PAUSE "))
                schritte.Add(("pause", Math.Clamp(int.TryParse(pl[6..].Trim(), out var ms) ? ms : 300, 0, 10000).ToString()));
            else if (pl is "CLEARFIELD" or "LEEREN") schritte.Add(("taste", "LEEREN"));
            else schritte.Add(("text", m.Value)); // unbekannte Platzhalter buchstäblich
        }
        return schritte;
    }
}
