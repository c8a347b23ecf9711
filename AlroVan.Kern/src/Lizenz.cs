/*
 * Keeps one application's license state in a JSON file in the given folder and decides from it
 * whether use is allowed: through the master token, recognized by its hash, through a token
 * activated at the license server, or through the trial period. Aktivieren and Nachpruefen post to
 * the server. They accept an answer only if its payload carries a valid RSA signature under the
 * embedded key and names this token, this machine and this product, and then they store payload,
 * signature and check time. Zustand reads only the stored data, so a stored activation counts for
 * 14 days after the last successful check. The trial start is kept both in the file and in the
 * registry, and the earlier of the two wins.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>
/// Die Lizenzprüfung: Probezeit, Freischaltung per Token beim Lizenz-Server und Prüfung der unterschriebenen Antworten.
/// </summary>
public sealed class Lizenz
{
    /// <summary>Ersatz für eine echte Anfrage in der Erprobung.</summary>
    public static Func<string, object?, Task<(int Status, JsonObject? Antwort, string? Fehler)>>? Ersatz;

    /// <summary>Ersatz für den Registrierungsschlüssel in der Erprobung, eine Datei statt der Registrierung.</summary>
    public static string? RegistryErsatz;

    /// <summary>
    /// One client is shared by all instances. When its 12-second timeout runs out, a
    /// TaskCanceledException is raised, and Anfrage turns it into an error text.
    /// </summary>
    private static readonly HttpClient Netz = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>Die Probetage.</summary>
    public const int Testtage = 14;

    /// <summary>So viele Tage nach der letzten erfolgreichen Prüfung gilt die Lizenz ohne neue Prüfung.</summary>
    private const int KarenzTage = 14;

    /// <summary>Der Lizenz-Server.</summary>
    public const string Server = "hersteller.example";

    /// <summary>
    /// Path of the state file, fixed in the constructor.
    /// </summary>
    private readonly string datei;
    /// <summary>
    /// Serializes reads and writes of the file within one instance; two instances on the same
    /// folder do not share this lock.
    /// </summary>
    private readonly object sperre = new();

    /// <summary>SHA-256 des Master-Tokens.</summary>
    private const string MasterHash = "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER that holds the second witness of the trial start, in the
    /// value "Erststart".
    /// </summary>
    private const string RegPfad = @"Software\LANVEDOR Tools\LANVEDOR Passwortmanager";
    /// <summary>
    /// PEM public key that SignaturPruefen imports; only payloads signed with the matching private
    /// key pass.
    /// </summary>
    private const string Schluessel = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO
Gahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw
6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+
RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB
lmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0
qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT
dQIDAQAB
-----END PUBLIC KEY-----
""";

    public Lizenz(string ordner)
    {
        datei = Path.Combine(ordner, "lizenz.json");
    }

    /// <summary>Die Art des Tokens nach seinem Anfang: GLXM- Master, GLXE- Entwickler, LANVEDOR- Standard, sonst leer.</summary>
    public static string TokenArt(string? token)
    {
        // Null counts as empty, and surrounding spaces and letter case are ignored. Only the
        // prefix is examined, so this names a kind and says nothing about validity.
        string t = (token ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith("GLXM-")) return "master";
        if (t.StartsWith("GLXE-")) return "entwickler";
        if (t.StartsWith("LANVEDOR-")) return "standard";
        return "";
    }

    /// <summary>
    /// A missing file, unparsable JSON or a root that is not an object all give an empty object, so
    /// a damaged file reads like a fresh start.
    /// </summary>
    private JsonObject Lesen()
    {
        lock (sperre)
        {
            try
            {
                return File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch
            {
                return new JsonObject();
            }
        }
    }

    private void Schreiben(JsonObject d)
    {
        lock (sperre)
        {
            // Writes to a sibling ".neu" file first and then moves it over the target with
            // overwrite, so an interrupted write leaves the previous file in place.
            string neu = datei + ".neu";
            File.WriteAllText(neu, d.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(neu, datei, true);
        }
    }

    /// <summary>Der Rechner, ohne den Namen des Nutzers im Klartext rauszugeben: SHA-256 über Rechnername|Anmeldename|Produkt|Prozessorzahl, die ersten 32 Stellen.</summary>
    public static string RechnerId()
    {
        // Changing the machine name, the user name or the processor count gives a different id,
        // and stored payloads then fail the "rechner" check in UnterschriftGueltig.
        string roh = $"{Environment.MachineName}|{Environment.UserName}|lanvedor-passwort-windows|{Environment.ProcessorCount}";
        byte[] nh = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(roh));
        // The 32 hash bytes give 64 hex characters, lowercased; the first 32 are kept.
        return Convert.ToHexString(nh).ToLowerInvariant()[..32];
    }

    /// <summary>Ob der Token der Master-Token ist, verglichen über seinen Hash in gleichbleibender Zeit.</summary>
    private static bool IstMaster(string token)
    {
        // The token is normalized as in TokenArt, hashed and hex-encoded. The comparison runs over
        // the two 64-character strings.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant()))).ToLowerInvariant();
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(MasterHash));
    }

    /// <summary>Stimmt die Unterschrift, nachprüfbar mit genau dem Schlüssel der in der Anwendung liegt.</summary>
    public static bool SignaturPruefen(string nutzlast, string signatur)
    {
        // Empty inputs are rejected before any cryptography runs.
        if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(Schluessel);
            // RSA with PKCS#1 v1.5 padding and SHA-256 over the UTF-8 bytes of the payload exactly
            // as received. Invalid Base64 throws and ends in the catch, which returns false.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Unterschrift, Token, Rechner und Zeit werden nachgeprüft, und welches Produkt der Schlüssel meint wird auch gelesen, sonst ließe sich mit einem kopierten Schlüssel das falsche Programm freischalten.</summary>
    private static JsonObject? UnterschriftGueltig(string token, string? nutzlast, string? signatur)
    {
        // The signature is checked before the JSON is parsed, so no field is read from an unsigned
        // payload.
        if (nutzlast == null || signatur == null || !SignaturPruefen(nutzlast, signatur)) return null;
        try
        {
            var d = JsonNode.Parse(nutzlast) as JsonObject;
            if (d == null) return null;
            // The token is compared ignoring case and surrounding spaces, and an empty token is
            // refused.
            if (((string?)d["token"] ?? "").Trim().ToUpperInvariant() != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
            if ((string?)d["rechner"] != RechnerId()) return null;
            var ablauf = d["ablauf"];
            // The expiry is enforced only when the field is present and parses as a date. It is
            // compared against local now.
            if (ablauf != null && DateTimeOffset.TryParse((string?)ablauf, out var a) && a < DateTimeOffset.Now) return null;
            var produkt = (string?)d["produkt"] ?? "";
            var liste = d["produkte"] as JsonArray;
            // An empty product passes. Otherwise the product must be this application's id, or
            // that id must appear in the "produkte" array.
            if (produkt != "" && produkt != "lanvedor-passwort-windows" && (liste == null || !liste.Any(x => (string?)x == "lanvedor-passwort-windows"))) return null;
            return d;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Die Testzeit liegt zusätzlich im Registrierungsschlüssel unter HKEY_CURRENT_USER, nicht nur im Ordner, den jeder löschen und neu anlegen kann. Bei mehreren Zeugen gewinnt der älteste, so wird die Uhr nicht durch Löschen einer Stelle zurückgestellt.</summary>
    private string RegLesen()
    {
        // When RegistryErsatz is set, its file replaces the registry. Off Windows an empty string
        // comes back, so only the JSON file serves as a witness.
        if (RegistryErsatz != null) return File.Exists(RegistryErsatz) ? File.ReadAllText(RegistryErsatz) : "";
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPfad);
            // A missing key or value gives an empty string, which TestBeginn's TryParse rejects.
            return k?.GetValue("Erststart") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Mirrors RegLesen: the file replaces the registry when set, and nothing happens off Windows.
    /// Registry errors are swallowed, so the trial still runs from the file alone.
    /// </summary>
    private void RegSchreiben(string wert)
    {
        if (RegistryErsatz != null)
        {
            File.WriteAllText(RegistryErsatz, wert);
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPfad);
            k.SetValue("Erststart", wert);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects the trial start from the file and from the registry, returns the earliest, and
    /// writes it back where it differs or is missing.
    /// </summary>
    private DateTimeOffset TestBeginn()
    {
        var d = Lesen();
        var zeugen = new List<DateTimeOffset>();
        if (DateTimeOffset.TryParse((string?)d["testBeginn"], out var inDatei)) zeugen.Add(inDatei);
        if (DateTimeOffset.TryParse(RegLesen(), out var inReg)) zeugen.Add(inReg);
        // No witness at all: the current time becomes the start in both places, so the trial
        // begins at the first call, not at installation.
        if (zeugen.Count == 0)
        {
            var jetzt = DateTimeOffset.UtcNow;
            d["testBeginn"] = jetzt.ToString("o");
            Schreiben(d);
            RegSchreiben(jetzt.ToString("o"));
            return jetzt;
        }
        // Example: the file says day 10 and the registry says day 1. Day 1 is returned and the
        // file is rewritten, so deleting either place does not restart the trial.
        var alt = zeugen.Min();
        // The file is rewritten only when its text differs. The registry is written on every call,
        // which restores a deleted entry.
        if ((string?)d["testBeginn"] != alt.ToString("o"))
        {
            d["testBeginn"] = alt.ToString("o");
            Schreiben(d);
        }
        RegSchreiben(alt.ToString("o"));
        return alt;
    }

    /// <summary>Die noch nicht genutzten Probetage, nie mehr als voll. Aufgerundet wird, ein angefangener Tag zählt noch als ganzer.</summary>
    public int TestRest()
    {
        // Example: the start was 13.5 days ago, so 0.5 days remain, which rounds up to 1. A start
        // in the future is capped at 14, and a negative remainder gives 0.
        double tage = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
        return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(tage)));
    }

    /// <summary>
    /// Der Zustand der Lizenz so, wie er in den Einstellungen und auf der Sperre angezeigt wird; "darf" entscheidet über die Freigabe.
    /// </summary>
    public JsonObject Zustand()
    {
        // Works without the network. Checks run in this order: master, then stored activation,
        // then trial.
        var d = Lesen();
        var z = new JsonObject
        {
            ["produkt"] = "lanvedor-passwort-windows",
            ["rechner"] = RechnerId(),
            ["serverVersion"] = (string?)d["serverVersion"] ?? "",
            ["versionHinweis"] = (string?)d["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string?)d["versionHinweisEn"] ?? "",
            ["abgelehnt"] = (string?)d["abgelehnt"] ?? "",
        };
        string schlüssel = (string?)d["token"] ?? "";
        z["token"] = schlüssel;
        z["tokenArt"] = TokenArt(schlüssel);

        // Needs both the stored flag and a stored token whose hash matches; the flag alone does
        // not make a master.
        if ((bool?)d["master"] == true && IstMaster(schlüssel))
        {
            z["art"] = "master";
            z["darf"] = true;
            z["text"] = "Master-Lizenz, nur für den Hersteller";
            z["inhaber"] = "LANVEDOR Tools (Hersteller)";
            z["email"] = "";
            return z;
        }

        // Requires aktiv and a parseable check time. After the server sets aktiv to false, the
        // code falls through to the trial branch below.
        if ((bool?)d["aktiv"] == true && DateTimeOffset.TryParse((string?)d["geprueftAm"], out var letzter))
        {
            // The stored payload is verified again on every call. An edited file, or one copied
            // from a machine with another RechnerId, ends as "ungueltig".
            var daten = UnterschriftGueltig(schlüssel, (string?)d["nutzlast"], (string?)d["signatur"]);
            if (daten == null)
            {
                z["art"] = "ungueltig";
                z["darf"] = false;
                z["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                return z;
            }
            // Days since the last successful check. Up to 14 means licensed; beyond that, for
            // example 15 days offline, darf is false until Nachpruefen succeeds.
            double letztlich = (DateTimeOffset.UtcNow - letzter).TotalDays;
            var i = d["inhaber"] as JsonObject;
            string name = ((string?)i?["name"] ?? "").Trim();
            // Without a stored name, first and last name are joined.
            if (name == "") name = ((string?)i?["vorname"] + " " + (string?)i?["nachname"]).Trim();
            // The email from the signed payload is preferred over the stored one.
            string email = (string?)daten["email"] ?? (string?)d["email"] ?? "";
            z["inhaber"] = name;
            z["email"] = email;
            // The expiry is read under either of the two key spellings.
            z["bis"] = (string?)daten["lizenzBis"] ?? (string?)daten["lizenz_bis"] ?? "";
            string laufzeit = ((string?)daten["art"] ?? "").ToLowerInvariant();
            z["laufzeit"] = laufzeit;
            if (letztlich <= KarenzTage)
            {
                z["art"] = "lizenziert";
                z["darf"] = true;
                // Non-empty name and email are joined with a comma, for example "Lizenziert für A,
                // a@b".
                z["text"] = "Lizenziert" + (name != "" || email != "" ? " für " + string.Join(", ", new[] { name, email }.Where(x => x != "")) : "");
                return z;
            }
            z["art"] = "pruefung";
            z["darf"] = false;
            z["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
            return z;
        }

        // TestRest can write the file and the registry when no trial start exists yet.
        int rest = TestRest();
        z["testRest"] = rest;
        z["testTage"] = Testtage;
        if (rest > 0)
        {
            z["art"] = "test";
            z["darf"] = true;
            z["text"] = $"Probezeit: noch {rest} {(rest == 1 ? "Tag" : "Tage")}";
            return z;
        }
        z["art"] = "abgelaufen";
        z["darf"] = false;
        z["text"] = "Die Probezeit ist abgelaufen. Alle Passwörter bleiben lesbar; für Wächter, Auto-Eingabe, Erkennung und Cloud-Abgleich braucht es einen LANVEDOR-Token.";
        return z;
    }

    /// <summary>
    /// Builds the whole Zustand on each call, including a file read and, for activations, a
    /// signature check.
    /// </summary>
    public bool Darf() => (bool?)Zustand()["darf"] == true;

    public bool NachpruefenFaellig()
    {
        var d = Lesen();
        // Master and inactive states never need a re-check.
        if ((bool?)d["master"] == true || (bool?)d["aktiv"] != true) return false;
        // The check is due when the time is missing, unparsable or older than 20 hours, well
        // inside the 14-day grace that Zustand allows.
        return !DateTimeOffset.TryParse((string?)d["geprueftAm"], out var t) || (DateTimeOffset.UtcNow - t).TotalHours > 20;
    }

    /// <summary>Eine Anfrage an den Lizenz-Server; Fehler kommen als Text zurück statt als Ausnahme.</summary>
    private static async Task<(int Status, JsonObject? Antwort, string? Fehler)> Anfrage(string pfad, object? koerper)
    {
        // When set, Ersatz replaces the whole HTTP path, including the error mapping below.
        if (Ersatz != null) return await Ersatz(pfad, koerper);
        try
        {
            // Posts the body as JSON. A status other than 2xx does not throw; it is returned
            // together with the parsed body.
            using var r = await Netz.PostAsJsonAsync("https://hersteller.example" + pfad, koerper);
            string inhalt = await r.Content.ReadAsStringAsync();
            try
            {
                // A body that is valid JSON but not an object gives a null Antwort with no error
                // text, which is why callers also test Antwort.
                return ((int)r.StatusCode, JsonNode.Parse(inhalt) as JsonObject, null);
            }
            catch
            {
                return ((int)r.StatusCode, null, "Unlesbare Antwort vom Server.");
            }
        }
        catch (TaskCanceledException)
        {
            return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar.");
        }
        catch (Exception ex)
        {
            return (0, null, "Keine Verbindung: " + ex.Message);
        }
    }

    /// <summary>
    /// Passes straight through to Anfrage for callers inside the same assembly.
    /// </summary>
    internal static Task<(int Status, JsonObject? Antwort, string? Fehler)> AnfrageIntern(string pfad, object? koerper) => Anfrage(pfad, koerper);

    /// <summary>Den Token und die Freischaltung entfernen; Testzeit und Versionsangaben bleiben stehen.</summary>
    public void TokenEntfernen()
    {
        var d = Lesen();
        // testBeginn and the version keys stay, so after removal Zustand falls back to the trial
        // with its original start.
        foreach (var k in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm", "abgelehnt", "master", "nutzlast", "signatur" }) d.Remove(k);
        Schreiben(d);
    }

    /// <summary>Die zuletzt gemerkte Versionsangabe mit ihrer Unterschrift, leer wenn keine da ist.</summary>
    public (string Nutzlast, string Signatur) VersionsAuskunft()
    {
        // Either part is an empty string when it is not stored.
        var d = Lesen();
        return ((string?)d["versionNutzlast"] ?? "", (string?)d["versionSignatur"] ?? "");
    }

    /// <summary>Produkt, Token und Rechner für das Nachladen einer neuen Fassung, null ohne aktive Lizenz mit Token.</summary>
    public (string Produkt, string Token, string Rechner)? UpdateParameter()
    {
        var d = Lesen();
        // Null for master, for an inactive license, or when no token is stored.
        if ((bool?)d["master"] == true || (bool?)d["aktiv"] != true || string.IsNullOrEmpty((string?)d["token"])) return null;
        return ("lanvedor-passwort-windows", (string?)d["token"] ?? "", RechnerId());
    }

    /// <summary>Holt die aktuelle Versionsangabe vom Server und merkt sie sich.</summary>
    public async Task<bool> VersionHolen()
    {
        // Sends only the product id, no token or machine id.
        var antwort = await Anfrage("/wp-json/lanvedor/v1/version", new { produkt = "lanvedor-passwort-windows" });
        // On failure the previously stored version data stays untouched.
        if (antwort.Fehler != null || antwort.Status != 200 || antwort.Antwort == null) return false;
        var d = Lesen();
        // Fields missing from the answer are overwritten with empty strings; see VersionMerken.
        VersionMerken(d, antwort.Antwort);
        Schreiben(d);
        return true;
    }

    public async Task<JsonObject> Nachpruefen()
    {
        // The result is ignored, and the file is read again afterwards so that the write at the
        // end keeps the new version data.
        await VersionHolen();
        var d = Lesen();
        string token = (string?)d["token"] ?? "";
        // Nothing to check against the server; the current state is returned unchanged.
        if ((bool?)d["master"] == true || token == "" || (bool?)d["aktiv"] != true) return Zustand();

        var antwort = await Anfrage("/wp-json/lanvedor/v1/pruefen", new { token, rechner = RechnerId(), produkt = "lanvedor-passwort-windows" });
        // Network errors, a non-200 status or a missing "gueltig" change nothing, and the grace
        // period keeps running from the old check time.
        if (antwort.Fehler != null || antwort.Status != 200 || antwort.Antwort == null || antwort.Antwort["gueltig"] == null) return Zustand();
        if ((bool?)antwort.Antwort["gueltig"] == true)
        {
            var geprueft = UnterschriftGueltig(token, (string?)antwort.Antwort["nutzlast"], (string?)antwort.Antwort["signatur"]);
            // An answer of true without a matching signature stores nothing, and the check time
            // stays old.
            if (geprueft == null) return Zustand();
            d["nutzlast"] = (string?)antwort.Antwort["nutzlast"];
            d["signatur"] = (string?)antwort.Antwort["signatur"];
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            string? email = (string?)geprueft["email"];
            if (!string.IsNullOrEmpty(email)) d["email"] = email;
            InhaberMerken(d, antwort.Antwort, false);
            VersionMerken(d, antwort.Antwort);
        }
        else if ((bool?)antwort.Antwort["gueltig"] == false)
        {
            // Der Token wurde zurückgenommen oder ist abgelaufen, sowohl im Schalter als auch in der Ansicht.
            d["aktiv"] = false;
            // Zustand then takes the trial branch, and "abgelehnt" carries the reason for display.
            d["abgelehnt"] = (string?)antwort.Antwort["grund"] ?? "Token zurückgezogen.";
        }
        Schreiben(d);
        return Zustand();
    }

    public async Task<(bool Ok, string? Fehler)> Aktivieren(string token)
    {
        // Normalized the same way as in IstMaster and UnterschriftGueltig.
        token = (token ?? "").Trim().ToUpperInvariant();
        if (token == "") return (false, "Kein Token eingegeben.");

        // The master token is accepted locally, without any server request.
        if (IstMaster(token))
        {
            var d = Lesen();
            d["token"] = token;
            d["master"] = true;
            d["aktiv"] = true;
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            Schreiben(d);
            return (true, "");
        }

        var antwort = await Anfrage("/wp-json/lanvedor/v1/aktivieren", new { token, rechner = RechnerId(), produkt = "lanvedor-passwort-windows" });
        if (antwort.Fehler != null) return (false, antwort.Fehler);
        // Rate limiting, server errors, a missing body or a missing "gueltig" give the retry
        // message. Other refusals, for example 403 with gueltig false, pass on the server's
        // reason.
        if (antwort.Status == 429 || antwort.Status >= 500 || antwort.Antwort == null || antwort.Antwort["gueltig"] == null)
            return (false, "Der Lizenzserver ist gerade ausgelastet oder nicht erreichbar. Bitte in ein paar Minuten noch einmal versuchen.");
        if (antwort.Status != 200 || (bool?)antwort.Antwort["gueltig"] != true)
            return (false, (string?)antwort.Antwort?["grund"] ?? "Der Token ist nicht gültig.");
        // The signed payload must name the normalized token and this machine, or nothing is
        // stored.
        var geprueft = UnterschriftGueltig(token, (string?)antwort.Antwort["nutzlast"], (string?)antwort.Antwort["signatur"]);
        if (geprueft == null)
            return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@hersteller.example.");

        var g = Lesen();
        // tokenNeu is true when the stored token differs, so an earlier owner's data is dropped if
        // the answer brings none.
        InhaberMerken(g, antwort.Antwort, (string?)g["token"] != token);
        g["token"] = token;
        g["email"] = (string?)geprueft["email"] ?? (string?)antwort.Antwort["email"] ?? "";
        g["aktiv"] = true;
        g["nutzlast"] = (string?)antwort.Antwort["nutzlast"];
        g["signatur"] = (string?)antwort.Antwort["signatur"];
        g["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
        // Clears a rejection and a master flag left over from earlier states.
        g.Remove("abgelehnt");
        g.Remove("master");
        VersionMerken(g, antwort.Antwort);
        Schreiben(g);
        return (true, "");
    }

    /// <summary>Name und Mail des Inhabers aus der Antwort merken, gekürzt. Kommen keine mit und ist der Token neu, werden die alten Angaben entfernt.</summary>
    private static void InhaberMerken(JsonObject d, JsonObject daten, bool tokenNeu)
    {
        var inhaberJson = daten["inhaber"];
        var inhaber = inhaberJson as JsonObject;
        // Trims the field and cuts it to the given length; a missing field gives an empty string.
        // Example: a 130-character name keeps its first 120 characters.
        string Text(string n, int länge) { var w = ((string?)inhaber?[n] ?? "").Trim(); return w.Length <= länge ? w : w[..länge]; }
        if (inhaber != null)
        {
            string name = Text("name", 120);
            // Without a name, first and last name are joined, each already cut to 60 characters.
            if (name == "") name = (Text("vorname", 60) + " " + Text("nachname", 60)).Trim();
            d["inhaber"] = new JsonObject { ["name"] = name, ["email"] = Text("email", 190), ["vorname"] = Text("vorname", 60), ["nachname"] = Text("nachname", 60) };
        }
        else if (tokenNeu) d.Remove("inhaber");
    }

    /// <summary>Version, Hinweistexte und Download-Adresse merken. Die Nutzlast mit ihrer Unterschrift wird nur gemerkt, wenn beide Teile gekommen sind.</summary>
    private static void VersionMerken(JsonObject d, JsonObject a)
    {
        // Missing fields are stored as empty strings, replacing earlier values.
        d["serverVersion"] = (string?)a["version"] ?? "";
        d["versionHinweis"] = (string?)a["versionHinweis"] ?? "";
        d["versionHinweisEn"] = (string?)a["versionHinweisEn"] ?? "";
        d["downloadUrl"] = (string?)a["downloadUrl"] ?? "";
        // The pair is replaced only when both parts are non-empty, so a half answer never splits a
        // stored payload from its signature.
        if (!string.IsNullOrEmpty((string?)a["versionNutzlast"]) && !string.IsNullOrEmpty((string?)a["versionSignatur"]))
        {
            d["versionNutzlast"] = (string?)a["versionNutzlast"];
            d["versionSignatur"] = (string?)a["versionSignatur"];
        }
    }
}
