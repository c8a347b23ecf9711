using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlroVan.Kern;

public static class Zeit
{
    public static long Jetzt => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>
/// Lädt das Setup einer neuen Version nach der beglaubigten Angabe in einen eigenen
/// Temp-Ordner, prüft die Prüfsumme und startet es.
/// </summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;
    /// <summary>
    /// This is set only while Holen runs. It blocks a second download and any cleanup.
    /// </summary>
    private bool laeuft;
    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(30) };

    public Aktualisierung(Lizenz l) { lizenz = l; }

    /// <summary>Der eigene Ordner im Temp-Ordner.</summary>
    private static string Ordner => Path.Combine(Path.GetTempPath(), "lanvedor-passwortmanager-update");

    /// Räumt die Reste früherer Downloads im eigenen Temp-Ordner ab.
    public int Aufraeumen()
    {
        // Nothing is removed during a download or once this instance has verified a setup, so the
        // file Starten expects stays.
        if (laeuft || geprueftPfad != null) return 0;
        int weg = 0;
        try
        {
            if (!Directory.Exists(Ordner)) return 0;
            foreach (var f in Directory.GetFiles(Ordner))
                try { File.Delete(f); weg++; } catch { }
            // The folder is removed only when it is empty. A file that could not be deleted keeps
            // it.
            try { if (!Directory.EnumerateFileSystemEntries(Ordner).Any()) Directory.Delete(Ordner); }
            catch { }
        }
        catch { }
        return weg;
    }

    // Download nur von der eigenen Adresse, und nur per https.
    private static bool EigeneAdresse(Uri u) =>
        u.Scheme == "https" &&
        (u.Host == "updates.example" || u.Host == "www.updates.example");

    /// true, wenn Version a neuer ist als Version b.
    public static bool Neuer(string a, string b)
    {
        // Each dot-separated part counts only its leading digits, and a part without any counts as
        // 0. For example, "1.10.0-beta" becomes [1,10,0] and is newer than "1.9". Missing parts
        // count as 0, so "1.2" and "1.2.0" are equal and the result is false.
        static int[] T(string v) => v.Split('.').Select(x =>
            int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var ta = T(a); var tb = T(b);
        for (int i = 0; i < Math.Max(ta.Length, tb.Length); i++)
        {
            int x = i < ta.Length ? ta[i] : 0, y = i < tb.Length ? tb[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>Prüft die beglaubigte Angabe zur neuen Version und nennt Version, Prüfsumme und Adresse.</summary>
    public (bool ok, string grund, string version, string sha, string link) Planung()
    {
        var (angabe, signatur) = lizenz.VersionsAuskunft();
        if (angabe == "" || signatur == "")
            return (false, "Der Server hat keine beglaubigte Angabe zur neuen Version geliefert.", "", "", "");
        if (!Lizenz.SignaturPruefen(angabe, signatur))
            return (false, "Die Angabe zur neuen Version trägt keine gültige Unterschrift.", "", "", "");

        JsonObject? n;
        try { n = JsonNode.Parse(angabe) as JsonObject; } catch { n = null; }
        if (n is null) return (false, "Die Angabe zur neuen Version ist unlesbar.", "", "", "");

        var produkt = (string?)n["produkt"];
        // A missing or empty produkt is accepted. Only a different non-empty name is refused.
        if (produkt is { Length: > 0 } && produkt != Programm.Produkt)
            return (false, "Die Angabe gehört zu einem anderen Programm.", "", "", "");

        // The value is lowercased to match the lowercase hex computed later. It must be exactly 64
        // hex digits, which is 32 bytes.
        var sha = ((string?)n["sha256"] ?? "").ToLowerInvariant();
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            return (false, "In der Angabe fehlt eine brauchbare Prüfsumme.", "", "", "");
        if (!Uri.TryCreate((string?)n["downloadUrl"] ?? "", UriKind.Absolute, out var link) || !EigeneAdresse(link))
            return (false, "Die Adresse der neuen Version zeigt nicht auf updates.example.", "", "", "");

        // The version may be empty. Holen then names the file "...-neu.exe".
        return (true, "", (string?)n["version"] ?? "", sha, link.ToString());
    }

    private string? geprueftPfad;
    private string? geprueftSha;
    public async Task<(bool ok, string grund, string pfad)> Holen(Action<long, long>? fortschritt = null)
    {
        if (laeuft) return (false, "Der Download läuft schon.", "");
        laeuft = true;
        try
        {
            // A failed refresh is ignored, and Planung then works with whatever lizenz already
            // holds.
            try { await lizenz.VersionHolen(); } catch { }

            var (ok, grund, version, sha, link) = Planung();
            if (!ok) return (false, grund, "");

            var ordner = Ordner;
            Directory.CreateDirectory(ordner);
            // Frühere Setups im Ordner löschen.
            foreach (var alt in Directory.GetFiles(ordner, "LANVEDOR-PM-Setup-*.exe"))
                try { File.Delete(alt); } catch { }
            var ziel = Path.Combine(ordner, "LANVEDOR-PM-Setup-" + (version == "" ? "neu" : version) + ".exe");

            // A link from the licence server takes precedence. Either way the download must match
            // the signed sha from Planung.
            var l = await LizenzLink() ?? link;
            using var antwort = await Netz.GetAsync(l, HttpCompletionOption.ResponseHeadersRead);
            // After redirects the request URI holds the last address, so the final host is checked
            // as well.
            if (!EigeneAdresse(antwort.RequestMessage!.RequestUri!))
                return (false, "Die Umleitung führt von updates.example weg. Abgebrochen.", "");
            antwort.EnsureSuccessStatusCode();

            // Without a Content-Length the total reported is 0. The last report then uses the
            // loaded size, so it shows complete.
            long gesamt = antwort.Content.Headers.ContentLength ?? 0;
            await using (var quelle = await antwort.Content.ReadAsStreamAsync())
            await using (var datei = File.Create(ziel))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var puffer = new byte[65536];
                long geladen = 0;
                var zeit = Stopwatch.StartNew();
                // Starting at -1000 makes the first chunk report at once.
                long letzter = -1000;
                fortschritt?.Invoke(0, gesamt);
                int lies;
                while ((lies = await quelle.ReadAsync(puffer)) > 0)
                {
                    await datei.WriteAsync(puffer.AsMemory(0, lies));
                    // The hash covers exactly the bytes written, so the file need not be read
                    // again.
                    hash.AppendData(puffer, 0, lies);
                    geladen += lies;
                    if (zeit.ElapsedMilliseconds - letzter >= 100)   // gebremst: die Oberfläche nicht fluten
                    { letzter = zeit.ElapsedMilliseconds; fortschritt?.Invoke(geladen, gesamt); }
                }
                fortschritt?.Invoke(geladen, gesamt > 0 ? gesamt : geladen);   // letzte Meldung: ganz geladen

                var echt = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (echt != sha)
                {
                    // The file is closed first because an open handle blocks the delete.
                    datei.Close();
                    try { File.Delete(ziel); } catch { }
                    return (false, "Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.", "");
                }
                // Starten compares against these values, and Aufraeumen skips cleanup while they
                // are set.
                geprueftPfad = ziel;
                geprueftSha = echt;
            }
            return (true, "", ziel);
        }
        catch (Exception ex)
        {
            // A timeout after 30 minutes and a failed status also end here. A partly written file
            // stays in the folder.
            return (false, "Der Download ist fehlgeschlagen: " + ex.Message, "");
        }
        finally { laeuft = false; }
    }

    /// <summary>Liest die Version aus einem Setup. Leer, wenn sich nichts ermitteln lässt.</summary>
    public static string SetupVersion(string pfad)
    {
        try
        {
            var vi = FileVersionInfo.GetVersionInfo(pfad);
            foreach (var text in new[] { vi.ProductVersion, vi.FileVersion })
            {
                var m = Regex.Match(text ?? "", @"^\d+\.\d+\.\d+");
                if (m.Success && m.Value != "0.0.0") return m.Value;
            }
        }
        catch { }
        return "";
    }

    private async Task<string?> LizenzLink()
    {
        var p = lizenz.UpdateParameter();
        if (p == null) return null;
        var (code, daten, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/plugin-update",
            new { produkt = p.Value.Item1, token = p.Value.Item2, rechner = p.Value.Item3 });
        // Any failure returns null, and Holen then falls back to the signed link.
        if (fehler != null || code != 200 || daten is null) return null;
        return Uri.TryCreate((string?)daten["paket"] ?? "", UriKind.Absolute, out var u) && EigeneAdresse(u)
            ? u.ToString() : null;
    }

    /// <summary>Prüft das geladene Setup noch einmal und startet es.</summary>
    public (bool ok, string grund) Starten(string pfad)
    {
        // Die beglaubigte Angabe noch einmal prüfen, im Augenblick des Starts.
        var (ok, grund, _, sha, _) = Planung();
        // Planung checks what lizenz holds now. It fetches nothing new.
        if (!ok) return (false, grund);
        if (!File.Exists(pfad)) return (false, "Die geladene Datei ist nicht mehr da.");
        // Noch einmal die Prüfsumme gegen die beglaubigte Angabe, im Augenblick des Starts.
        string jetzt;
        using (var f = File.OpenRead(pfad))
            jetzt = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
        // The file must match the signed sha. If it is the file this instance downloaded, it must
        // also match the hash taken then.
        if (jetzt != sha || (geprueftPfad == pfad && geprueftSha != jetzt))
        {
            try { File.Delete(pfad); } catch { }
            return (false, "Die geladene Datei hat sich seit der Prüfung verändert und wurde gelöscht.");
        }

        // Kein Setup derselben Hauptversion starten, das nicht neuer ist als diese Version.
        var setup = SetupVersion(pfad);
        // For example, "0.2.6" and "0.2.5" are refused and "0.3.0" passes. An unreadable version
        // is not blocked.
        if (setup != "" && !Neuer(setup, Programm.Version) &&
            setup.Split('.')[0] == Programm.Version.Split('.')[0])
            return (false, $"Auf dem Server liegt noch das Setup von Version {setup}. Es ist nicht neuer als diese Version {Programm.Version}, deshalb wird nichts installiert. Bitte das neue Setup hochladen.");

        try
        {
            // Zuerst über explorer.exe starten, sonst direkt per ShellExecute.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                "\"" + pfad + "\"") { UseShellExecute = false });
            // This only means a process was started, not that the setup ran.
            return (true, "");
        }
        catch { }

        try
        {
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
            return (true, "");
        }
        catch (Exception ex) { return (false, "Das Setup ließ sich nicht starten: " + ex.Message); }
    }
}
