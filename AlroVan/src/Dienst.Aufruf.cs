using AlroVan.Kern;
using Microsoft.Win32;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlroVan;

internal sealed partial class Dienst : IDisposable {
    private object LizenzInfo() =>
        new { zustand = Lizenz.Zustand(), version = Kern.Programm.Version, produkt = Kern.Programm.Produkt };

    /// <summary>
    /// Throws InvalidOperationException so that Aufruf passes the bare code "probe_abgelaufen" to
    /// the caller without a type prefix.
    /// </summary>
    private void Darf() {
        if (!Lizenz.Darf()) throw new InvalidOperationException("probe_abgelaufen");
    }

    private void Offen() {
        if (!Tresor.Offen) throw new InvalidOperationException("gesperrt");
    }

    public async Task<string> Aufruf(string roh) {
        long id = 0;
        try {
            var doc = JsonNode.Parse(roh)!.AsObject();
            // id is set before any dispatch, so a later failure still echoes the request's id. If
            // parsing itself fails, the reply carries 0.
            id = (long)(doc["id"] ?? 0);
            var m = (string?)doc["m"] ?? "";
            var p = doc["p"] as JsonObject ?? new JsonObject();
            if (m != "start") Aktiv();
            object? e = await Ausfuehren(m, p);
            return JsonSerializer.Serialize(
                new { id, ok = true, d = e }, Json);
        } catch (Exception f) {
            // InvalidOperationException and ArgumentException messages are sent unchanged, which
            // is how codes such as "gesperrt" reach the client. Any other exception is prefixed
            // with its type name.
            return JsonSerializer.Serialize(
                new { id, ok = false,
                    fehler = f is InvalidOperationException or ArgumentException
                        ? f.Message
                        : f.GetType().Name + ": " + f.Message },
                Json);
        }
    }

    /// <summary>
    /// A missing key or an object or array node yields the default. For B and I, a value that
    /// cannot be read as that type also yields the default.
    /// </summary>
    private static string S(JsonObject p, string k, string s = "") =>
        p[k] is JsonValue v ? v.ToString() : s;
    private static bool B(JsonObject p, string k, bool s = false) =>
        p[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : s;
    private static int I(JsonObject p, string k, int s = 0) =>
        p[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : s;

    /// <summary>
    /// Prefixes are stripped in list order. For example, "LegacyGeneric:target=mail" becomes
    /// "mail", and the later "target=" check then finds nothing more to remove.
    /// </summary>
    private static string WinName(string ziel) {
        string name = ziel;
        foreach (string vorsatz in new[] { "LegacyGeneric:target=", "WindowsLive:target=",
                     "Domain:target=", "MicrosoftAccount:target=", "target=" }) {
            if (name.StartsWith(vorsatz, StringComparison.OrdinalIgnoreCase))
                name = name[vorsatz.Length..];
        }
        return name;
    }

    /// <summary>
    /// Any failure is swallowed, so logging can never break a Hello prompt. Once the log exceeds
    /// 100000 bytes, it is deleted and starts again.
    /// </summary>
    private void HelloProtokoll(bool auto, bool vorne, bool frisch, bool darf) {
        try {
            var fenster = Tippen.GetForegroundWindow();
            string prozess = Tippen.Prozess(fenster).name;
            string pfad = System.IO.Path.Combine(Daten, "hello.log");
            if (System.IO.File.Exists(pfad) && new System.IO.FileInfo(pfad).Length > 100000)
                System.IO.File.Delete(pfad);
            System.IO.File.AppendAllText(pfad,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{Kern.Programm.Version} {(auto ? "auto" : "klick")} vorne={vorne} frisch={frisch} -> {(darf ? "FRAGT" : "wartet")} | vorne ist: {prozess} \"{Tippen.Titel(fenster)}\"\r\n");
        } catch {
        }
    }

    private async Task<bool> HelloBestaetigen(string text) {
        // While a prompt is open, a second request returns false at once instead of opening
        // another dialog. The finally block clears the flag even if awaiting throws.
        if (helloLaeuft) return false;
        helloLaeuft = true;
        try {
            var t = new TaskCompletionSource<bool>();
            // The dialog must run on the UI thread. The TaskCompletionSource carries its result
            // back here, and any exception becomes false.
            host.Ui(async () => {
                try {
                    t.SetResult(await Hello.Bestaetigen(host.Fenster, text));
                } catch {
                    t.SetResult(false);
                }
            });
            return await t.Task;
        } finally {
            helloLaeuft = false;
        }
    }

    private object Sicherheitscheck() {
        // Entries with no "art" count as logins.
        var logins = Tresor.Alle()
            .Where(x => (string?)x.Klartext["art"] is null or "login").ToList();
        var mitPw = logins
            .Where(x => !string.IsNullOrEmpty((string?)x.Klartext["passwort"])).ToList();
        var schwach = mitPw
            .Where(x => Krypto.Staerke((string)x.Klartext["passwort"]!).stufe <= 1)
            .Select(x => Eintrag(x, null)).ToList();
        // Every entry in a shared-password group is listed with the group size. If three logins
        // share one password, all three appear with "3".
        var doppelt = mitPw
            .GroupBy(x => (string)x.Klartext["passwort"]!)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(x => Eintrag(x, g.Count().ToString()))).ToList();
        // 31536000 seconds is 365 days. Entries without pw_geaendert default to grenze + 1, so
        // they never count as old.
        long grenze = Zeit.Jetzt - 31536000;
        var alt = mitPw
            .Where(x => ((long?)x.Klartext["pw_geaendert"] ?? grenze + 1) < grenze)
            .Select(x => Eintrag(x,
                DateTimeOffset.FromUnixTimeSeconds((long)x.Klartext["pw_geaendert"]!).ToString("o")))
            .ToList();
        int ohneTotp = logins.Count(x =>
            string.IsNullOrWhiteSpace((string?)x.Klartext["totp"])
            && ((string?)x.Klartext["url"] ?? "").StartsWith("http"));
        // Example: 10 passwords with 2 weak, 2 duplicated and 1 old give 100*(10-1.4-1-0.2)/10 =
        // 74. One entry can be penalised more than once, so the result can go below 0, which is
        // why it is clamped below.
        int punkte = mitPw.Count == 0 ? 100 : (int)Math.Round(
            100d * (mitPw.Count - schwach.Count * 0.7 - doppelt.Count * 0.5 - alt.Count * 0.2) / mitPw.Count);
        return new {
            gesamt = logins.Count,
            schwach,
            doppelt,
            alt,
            ohneTotp,
            punkte = Math.Clamp(punkte, 0, 100),
            ablauf = Ablaeufe(90).Select(a => new {
                id = a.Id, name = a.Name, art = a.Art,
                bis = a.Bis.ToString("yyyy-MM-dd"), tage = a.Tage })
        };
    }

    /// <summary>
    /// Only the first five hex characters of each SHA-1 hash leave the machine. Hashes with the
    /// same prefix reuse the cached response within this call. Padded responses contain filler
    /// lines with count 0, which the anzahl &gt; 0 check skips.
    /// </summary>
    private async Task<object> Lecks() {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LANVEDOR-Passwortmanager-Windows");
        http.DefaultRequestHeaders.Add("Add-Padding", "true");
        var funde = new List<object>();
        var cache = new Dictionary<string, string>();
        // Unlike Sicherheitscheck, every entry with a password is checked, whatever its art.
        foreach (var (id, eintrag) in Tresor.Alle()) {
            string? pw = (string?)eintrag["passwort"];
            if (string.IsNullOrEmpty(pw)) continue;
            string h = Krypto.Sha1Hex(pw);
            string vor = h[..5];
            if (!cache.TryGetValue(vor, out var antwort)) {
                antwort = await http.GetStringAsync("https://api.pwnedpasswords.com/range/" + vor);
                cache[vor] = antwort;
            }
            foreach (string zeile in antwort.Split('\n')) {
                string[] teile = zeile.Trim().Split(':');
                if (teile.Length == 2 && teile[0] == h[5..]
                    && int.TryParse(teile[1], out int anzahl) && anzahl > 0) {
                    funde.Add(new { id, name = (string?)eintrag["name"],
                        benutzer = (string?)eintrag["benutzer"], anzahl });
                    break;
                }
            }
        }
        // geprueft counts all entries, including those without a password.
        return new { funde, geprueft = Tresor.Alle().Count() };
    }

    public void Dispose() {
        waechter?.Dispose();
        minute?.Dispose();
        erkennung?.Dispose();
        ablageTimer?.Dispose();
        cloudSpaeter?.Dispose();
    }

    /// <summary>
    /// Each helper is built on first use, rooted at the Daten directory.
    /// </summary>
    private Anhaenge Anh => anhaenge ??= new Anhaenge(Daten);
    private WindowsWache Wache => wache ??= new WindowsWache(Daten);
    private Zweitfaktor Zweit => zweit ??= new Zweitfaktor(Daten);

    /// <summary>
    /// A null art is treated as "login". An art with no entry in ArtNamen is returned unchanged.
    /// </summary>
    private string ArtName(string? art) {
        if (ArtNamen.TryGetValue(art ?? "login", out var namen))
            return En ? namen.En : namen.De;
        return art ?? "";
    }
}
