/*
 * Keeps a locally stored password vault in step with a server-side password module over HTTP with
 * Basic authentication. Pairing runs LoginStarten, then LoginAbwarten, to obtain an app password
 * through a browser login. Verbinden then checks and unlocks the server vault, uploads local
 * entries the server does not yet have, stores the credentials and replaces the local document
 * with an empty cloud-bound one. Abgleichen, limited to one run at a time, pushes header changes,
 * local entry changes and shared entries, then pulls the server list and merges it. All changes to
 * the vault document happen under tresor.Sperre; Trennen removes the credentials and every cloud
 * marker.
 */
namespace AlroVan.Kern;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Anbindung an den Passwortmanager auf dem Server.
///
/// Abgleich ist bewusst einfach gehalten:
///  - Zuerst unsere lokalen Änderungen (lokal = wurde auf diesem Gerät geändert).
///  - Dann die des Servers. Gibt der Server 409 zurück, hat ein anderes Gerät
///    dazwischengefunkt: die neuere Fassung gewinnt (geaendert).
/// Fehler reißen nichts ab – der Eintrag bleibt lokal markiert und kommt beim nächsten Mal.
/// </summary>
public sealed class Cloud
{
    /// <summary>
    /// The vault whose document, lock, keys and save methods every operation here reads and
    /// changes.
    /// </summary>
    private readonly Tresor tresor;
    /// <summary>
    /// Protected file holding user name and app password; its existence, together with the cloud
    /// part of the document, is what Verbunden checks.
    /// </summary>
    private readonly string appPwDatei;
    /// <summary>
    /// One client for all instances. Redirects are not followed, so a redirect comes back as its
    /// own status code. The 30-second timeout surfaces as TaskCanceledException, which callers
    /// report as "nicht_erreichbar".
    /// </summary>
    private static readonly HttpClient Netz = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Set only at the end of a successful Abgleichen.
    /// </summary>
    public DateTimeOffset? Zuletzt { get; private set; }
    /// <summary>
    /// Takes the values "", "laeuft", "ok" or "fehler" as set by this class.
    /// </summary>
    public string Status { get; private set; } = "";
    public string LetzterFehler { get; private set; } = "";
    /// <summary>
    /// Lets only one Abgleichen run at a time; a second call returns "laeuft" at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim abgleich = new(1, 1);

    public Cloud(Tresor t, string ordner)
    {
        tresor = t;
        appPwDatei = Path.Combine(ordner, "cloud.dat");
    }

    /// <summary>
    /// Both parts are needed: Verbinden writes the file and the cloud section, and Trennen removes
    /// both.
    /// </summary>
    public bool Verbunden => tresor.Cloud != null && File.Exists(appPwDatei);
    /// <summary>
    /// Read from the cloud section of the document, so it is empty while not connected.
    /// </summary>
    public string Adresse => (string?)tresor.Cloud?["adresse"] ?? "";
    public string Benutzer => (string?)tresor.Cloud?["benutzer"] ?? "";

    public static string AdresseNorm(string a)
    {
        a = (a ?? "").Trim().TrimEnd('/');
        if (a != "" && !a.Contains("://")) a = "https://" + a;
        return a;
    }

    // ── Anmelden ──────────────────────────────────────────────────────
    private HttpRequestMessage Anfrage(HttpMethod m, string pfad, object? koerper = null, (string, string)? zugang = null)
    {
        // Uses the stored address. When no credentials are passed, they are decrypted from
        // cloud.dat, so every request reads that file.
        var r = new HttpRequestMessage(m, Adresse + "/m/passwort/api" + pfad);
        var (b, p) = zugang ?? Zugang();
        r.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(b + ":" + p)));
        // Only requests built here carry the program version; requests from AnfrageMit and
        // TresorHolen send no user agent.
        r.Headers.UserAgent.ParseAdd("LANVEDOR-Passwortmanager-Windows/" + Programm.Version);
        // GET and DELETE calls pass no body and so send no content.
        if (koerper != null)
            r.Content = new StringContent(JsonSerializer.Serialize(koerper), Encoding.UTF8, "application/json");
        return r;
    }

    private (string b, string p) Zugang()
    {
        // Unprotected with the purpose "cloud", the same label VerbindenIntern uses when writing;
        // the keys must match what it writes.
        var klartext = Schutz.LesenText(File.ReadAllText(appPwDatei), "cloud");
        var j = JsonNode.Parse(klartext)!;
        return ((string)j["benutzer"]!, (string)j["passwort"]!);
    }

    private async Task<(int status, JsonNode? daten)> Senden(HttpRequestMessage r)
    {
        // Returns the status code instead of throwing on error responses. An empty or non-JSON
        // body yields null, so callers check both the status and the node type. Only transport
        // errors and timeouts propagate.
        using var antwort = await Netz.SendAsync(r);
        var text = await antwort.Content.ReadAsStringAsync();
        JsonNode? daten = null;
        try { daten = text == "" ? null : JsonNode.Parse(text)!; } catch { }
        return ((int)antwort.StatusCode, daten);
    }

    /// <summary>Login-Flow v2 – der Browser meldet sich am Server an, die App holt das App-Passwort.</summary>
    public static async Task<(bool ok, string fehler, string login, string token, string endpunkt)> LoginStarten(string adresse)
    {
        // Probes /info first: 404 means the server lacks the module ("kein_modul"), any other
        // failure "nicht_erreichbar". A successful POST to /login/v2 yields the browser login URL
        // plus the poll token and endpoint for LoginAbwarten.
        adresse = AdresseNorm(adresse);
        try
        {
            using var pr = await Netz.GetAsync(adresse + "/m/passwort/api/info");
            if (!pr.IsSuccessStatusCode)
                return (false, pr.StatusCode == HttpStatusCode.NotFound ? "kein_modul" : "nicht_erreichbar", "", "", "");
            var r = new HttpRequestMessage(HttpMethod.Post, adresse + "/login/v2");
            // Identifies the requesting device by its machine name.
            r.Headers.UserAgent.ParseAdd("LANVEDOR Passwortmanager Windows (" + Environment.MachineName + ")");
            using var resp = await Netz.SendAsync(r);
            if (!resp.IsSuccessStatusCode) return (false, "login_fehler", "", "", "");
            // Missing fields or invalid JSON throw here and end up in the catch as
            // "nicht_erreichbar" with the message.
            var j = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
            return (true, "", (string)j["login"]!, (string)j["poll"]!["token"]!, (string)j["poll"]!["endpoint"]!);
        }
        catch (Exception e) { return (false, "nicht_erreichbar: " + e.Message, "", "", ""); }
    }

    /// <summary>
    /// Wartet, bis der Browser-Login abgeschlossen ist. Liefert Login-Name, App-Passwort und Server.
    /// </summary>
    public static async Task<(bool ok, string login, string appPw, string server)> LoginAbwarten(
        string endpunkt, string token, CancellationToken abbruch)
    {
        // Polls every two seconds for up to 20 minutes. A non-success response means the login is
        // not finished yet, so polling continues.
        var ende = DateTime.UtcNow.AddMinutes(20);
        while (DateTime.UtcNow < ende && !abbruch.IsCancellationRequested)
        {
            try
            {
                using var r = await Netz.PostAsync(endpunkt,
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["token"] = token
                    }), abbruch);
                if (r.IsSuccessStatusCode)
                {
                    var j = JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
                    // A missing "server" field gives "", while missing login or password fields
                    // throw and are swallowed by the filter below.
                    return (true, (string)j["loginName"]!, (string)j["appPassword"]!, (string)j["server"] ?? "");
                }
            }
            catch when (!abbruch.IsCancellationRequested) { }
            // Cancellation during the pause leaves the loop and yields the failure tuple.
            try { await Task.Delay(2000, abbruch); } catch { break; }
        }
        return (false, "", "", "");
    }

    /// <summary>Holt den Kopf des Cloud-Tresors mit den angegebenen Zugangsdaten, samt Status.</summary>
    public async Task<(int status, JsonObject? kopf)> TresorHolen(string adresse, string benutzer, string appPw)
    {
        // Uses explicitly passed credentials because this runs before cloud.dat exists.
        var r = new HttpRequestMessage(HttpMethod.Get, AdresseNorm(adresse) + "/m/passwort/api/tresor");
        r.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(benutzer + ":" + appPw)));
        var (st, daten) = await Senden(r);
        return (st, daten as JsonObject);
    }

    /// <summary>
    /// Koppelt dieses Gerät an die Cloud: entsperrt den Cloud-Tresor mit dem Cloud-Passwort
    /// und übernimmt die lokalen Einträge einmalig.
    /// </summary>
    public async Task<(bool ok, string fehler, int uebernommen)> Verbinden(
        string adresse, string benutzer, string appPw, string cloudTresorPasswort)
    {
        // Only transport errors and timeouts are mapped; other exceptions reach the caller.
        try { return await VerbindenIntern(adresse, benutzer, appPw, cloudTresorPasswort); }
        catch (HttpRequestException) { return (false, "nicht_erreichbar", 0); }
        catch (TaskCanceledException) { return (false, "nicht_erreichbar", 0); }
    }

    private async Task<(bool ok, string fehler, int uebernommen)> VerbindenIntern(
        string adresse, string benutzer, string appPw, string cloudTresorPasswort)
    {
        adresse = AdresseNorm(adresse);
        // Order matters: 401 means wrong credentials, any other non-200 or non-object reply means
        // unreachable, and a server vault not marked "eingerichtet" means it has not been set up
        // yet.
        var (st, ct) = await TresorHolen(adresse, benutzer, appPw);
        if (st == 401) return (false, "anmeldung", 0);
        if (st != 200 || ct == null) return (false, "nicht_erreichbar", 0);
        if (!((bool?)ct["eingerichtet"]).GetValueOrDefault()) return (false, "kein_tresor", 0);
        byte[] cloudRoh;
        // A wrong cloud vault password shows up as a CryptographicException and is reported as
        // "passwort".
        try { cloudRoh = Krypto.Entsperren(ct, cloudTresorPasswort); }
        catch (System.Security.Cryptography.CryptographicException) { return (false, "passwort", 0); }

        // Called before anything local is replaced.
        tresor.AnlassSicherung("cloud-verbinden");
        // A locked local vault contributes nothing to the upload.
        var lokal = tresor.Offen
            ? tresor.Alle().ToList()
            : new();

        var zugang = (benutzer, appPw);
        // Was es in der Cloud schon gibt, wird nicht doppelt hochgeladen.
        var (sl, cloudListe) = await Senden(AnfrageMit(adresse, HttpMethod.Get, "/eintraege", null, zugang));
        if (sl != 200) return (false, "nicht_erreichbar", 0);
        var vorhanden = new HashSet<string>();
        var zeilen = cloudListe?["eintraege"] as JsonArray ?? new JsonArray();
        // Each row is decrypted with its own wrapped key when "schluessel" is non-empty, otherwise
        // with the vault key. Only the Schluesselwort of the plaintext is kept for comparison, and
        // unreadable rows are skipped.
        foreach (var z in zeilen.OfType<JsonObject>())
        {
            try
            {
                var id = (string)z["id"]!;
                var verpackt = (string?)z["schluessel"];
                byte[] k = verpackt is { Length: > 0 } ? Krypto.SchluesselEntpacken(cloudRoh, id, verpackt) : cloudRoh;
                var p = Krypto.EintragEntschluesseln(k, id, (string)z["daten"]!);
                vorhanden.Add(Tresor.Schluesselwort(p));
            }
            catch { /* unlesbare Zeile egal */ }
        }

        int hoch = 0;
        // HashSet.Add also catches duplicates among the local entries themselves: of two local
        // entries with the same Schluesselwort, only the first is uploaded.
        foreach (var (_, e) in lokal)
        {
            if (!vorhanden.Add(Tresor.Schluesselwort(e))) continue; // gibt es schon
            // Each upload gets a fresh id, encrypted with the cloud vault key.
            var id = Krypto.NeueId();
            var (st2, _) = await Senden(AnfrageMit(adresse, HttpMethod.Post, "/eintraege",
                new { id, daten = Krypto.EintragVerschluesseln(cloudRoh, id, e) }, zugang));
            // A refused upload stops the connect before the local document is replaced, so the
            // entry is not lost; a later connect skips what already went up.
            if (st2 is 200 or 201) hoch++;
            else return (false, "hochladen: " + st2, hoch);
        }

        // Written only after every upload succeeded, so an aborted connect leaves no credentials
        // and Verbunden stays false.
        File.WriteAllText(appPwDatei, Schutz.SchuetzenText(new JsonObject
        { ["benutzer"] = benutzer, ["passwort"] = appPw }.ToJsonString(), "cloud"));
        // Copies only the key fields the server header has. The entry list starts empty with
        // "seit" 0, so the full sync below fills it from the server.
        var cloud = new JsonObject();
        foreach (var feld in new[] { "kdf","salz","iter","schluessel","wiederherstellung","oeffentlich","privat","rev" })
            if (ct[feld] != null) cloud[feld] = ct[feld]!.DeepClone();
        var doc = new JsonObject
        {
            ["format"] = "alrovan-windows",
            ["kopf"] = cloud,
            ["eintraege"] = new JsonArray(),
            ["cloud"] = new JsonObject { ["adresse"] = adresse, ["benutzer"] = benutzer,
                ["seit"] = 0L, ["verbunden"] = Zeit.Jetzt },
        };
        // The full sync's own result is ignored; the reported count is the number of uploads.
        tresor.Ersetzen(doc, cloudRoh);
        await Abgleichen(voll: true);
        return (true, "", hoch);
    }

    /// <summary>
    /// Same request shape as Anfrage, but with the address and credentials given by the caller and
    /// no user agent.
    /// </summary>
    private HttpRequestMessage AnfrageMit(string adresse, HttpMethod m, string pfad, object? koerper,
        (string Benutzer, string Passwort) zugang)
    {
        var r = new HttpRequestMessage(m, adresse + "/m/passwort/api" + pfad);
        r.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(zugang.Benutzer + ":" + zugang.Passwort)));
        if (koerper != null)
            r.Content = new StringContent(JsonSerializer.Serialize(koerper), Encoding.UTF8, "application/json");
        return r;
    }

    /// <summary>Trennt diesen Tresor von der Cloud. Die Cloud selbst bleibt unberührt.</summary>
    public void Trennen()
    {
        // A missing or locked file is ignored, so disconnecting still proceeds.
        try { File.Delete(appPwDatei); } catch { }
        // Iterates over a copy because entries are removed during the loop. Entries flagged
        // "geloescht" go away, and all others become plain local entries with rev 0 and no pending
        // action.
        lock (tresor.Sperre)
        {
            tresor.DokumentSetzen("cloud", null);
            tresor.DokumentSetzen("geteilt", null);
            // Ohne Cloud gibt es keine Revisionen und keine offenen Änderungen mehr.
            foreach (var eintrag in tresor.Roh.OfType<JsonObject>().ToList())
            {
                if ((bool?)eintrag["geloescht"] == true) tresor.Roh.Remove(eintrag);
                else { eintrag["rev"] = 0L; eintrag.Remove("aktion"); eintrag["lokal"] = false; }
            }
        }
        // Runs outside the lock, after the document is consistent, then saves.
        tresor.Entschluesseln();
        tresor.Sichern();
        Status = "";
    }

    /// <summary>
    /// Gleicht den lokalen Tresor mit der Cloud ab: erst die lokalen Änderungen hoch,
    /// dann die des Servers herunter.
    /// </summary>
    public async Task<(bool ok, string fehler, int hoch, int runter)> Abgleichen(bool voll = false)
    {
        // Needs both a connection and an unlocked vault, because entries are decrypted and keys
        // are used.
        if (!Verbunden || !tresor.Offen) return (false, "aus", 0, 0);
        // A zero timeout makes this a test rather than a wait; the finally below releases only
        // after a successful acquire.
        if (!await abgleich.WaitAsync(0)) return (false, "laeuft", 0, 0);
        int hoch = 0, runter = 0;
        try
        {
            Status = "laeuft";
            // Erst den Tresor-Kopf prüfen – wurde er auf dem Server neu aufgesetzt,
            // übernehmen wir dessen Schlüsseldaten. Wurden sie hier geändert (Passwort,
            // Wiederherstellungscode), gehen sie zuerst hoch.
            var (skopf, kopf) = await Senden(Anfrage(HttpMethod.Get, "/tresor"));
            if (skopf == 401) return Fehler("anmeldung");
            if (skopf != 200 || kopf is not JsonObject ckopf) return Fehler("nicht_erreichbar");
            // Local key changes go up first. The flag is cleared only on 200 with an object reply;
            // otherwise it stays, and the replace check below is skipped until a later run
            // succeeds.
            if ((bool?)tresor.Kopf["lokalGeaendert"] == true)
            {
                var neu = new JsonObject();
                lock (tresor.Sperre)
                    foreach (var f in new[] { "kdf", "salz", "iter", "schluessel", "wiederherstellung" })
                        if (tresor.Kopf[f] != null) neu[f] = tresor.Kopf[f]!.DeepClone();
                var (sp, antwortKopf) = await Senden(Anfrage(HttpMethod.Put, "/tresor", neu));
                if (sp == 200 && antwortKopf is JsonObject ak)
                {
                    ckopf = ak;
                    lock (tresor.Sperre) tresor.Kopf.Remove("lokalGeaendert");
                }
            }

            // Otherwise a differing key or salt means the server vault was set up anew, so its key
            // data replaces ours – but never a local change that has not reached the server yet.
            if ((bool?)tresor.Kopf["lokalGeaendert"] != true
                && ((string?)ckopf["schluessel"] != (string?)tresor.Kopf["schluessel"]
                    || (string?)ckopf["salz"] != (string?)tresor.Kopf["salz"]))
            {
                // Also takes the server's "rev" of the header along with the key data.
                lock (tresor.Sperre)
                    foreach (var f in new[] { "kdf", "salz", "iter", "schluessel", "wiederherstellung", "rev" })
                        if (ckopf[f] != null) tresor.Kopf[f] = ckopf[f]!.DeepClone();
            }
            // Public and private key data are always refreshed from the server. The private key is
            // unlocked once with the vault key when not yet available, and failures are ignored.
            lock (tresor.Sperre)
            {
                foreach (var feld in new[] { "oeffentlich", "privat" })
                    if (ckopf[feld] != null) tresor.Kopf[feld] = ckopf[feld]!.DeepClone();
                if (tresor.Privat == null && (string?)ckopf["privat"] is { Length: > 0 } pw)
                    try { tresor.Privat = Krypto.PrivatEntsperren(tresor.Schluessel, pw); } catch { }
            }

            // 1. Unsere lokalen Änderungen.
            var lok = tresor.Roh.OfType<JsonObject>().Where(x => (bool?)x["lokal"] == true).ToList();
            // Works on a snapshot list, since endgueltig entries are removed from Roh inside the
            // loop.
            foreach (var e in lok)
            {
                var id = (string)e["id"]!;
                // A rev of 0 means the server has never stored this entry.
                var rev = (long?)e["rev"] ?? 0;
                var aktion = (string?)e["aktion"] ?? "";

                if (aktion == "endgueltig")
                {
                    // Endgültig löschen: der Eintrag verschwindet auch auf dem Server.
                    var (s, _) = await Senden(Anfrage(HttpMethod.Delete, $"/eintraege/{id}?rev={rev}&endgueltig=1"));
                    // 404 also counts as done. Any other status leaves the entry marked, so the
                    // next run retries.
                    if (s is 200 or 204 or 404)
                    {
                        lock (tresor.Sperre) tresor.Roh.Remove(e);
                        hoch++;
                    }
                    continue;
                }
                if (aktion == "papierkorb" && rev > 0)
                {
                    // 404 ist hier "Ergebnis erreicht", nicht Fehler.
                    var (s, _) = await Senden(Anfrage(HttpMethod.Delete, $"/eintraege/{id}?rev={rev}"));
                    // Only the pending marker is cleared; the entry itself stays in the local
                    // document.
                    if (s is 200 or 204 or 404)
                    {
                        lock (tresor.Sperre) { e["lokal"] = false; e.Remove("aktion"); }
                        hoch++;
                    }
                    continue;
                }
                if (aktion == "papierkorb" && rev == 0)
                {
                    // Nie hochgeladen – der Server kennt den Eintrag nicht.
                    lock (tresor.Sperre) { e["lokal"] = false; e.Remove("aktion"); }
                    continue;
                }
                // After a server restore, control falls through to the normal upload below with
                // the refreshed rev. Without a rev in the reply, the old rev is used.
                if (aktion == "wiederherstellen" && rev > 0)
                {
                    // Erst auf dem Server wiederherstellen, dann mit der aktuellen rev einspielen.
                    var (s, daten) = await Senden(Anfrage(HttpMethod.Post, $"/eintraege/{id}/wiederherstellen"));
                    if (s == 404)
                    {
                        // Auf dem Server nicht mehr vorhanden – mit rev 0 neu anlegen.
                        rev = 0;
                    }
                    else if (daten is JsonObject k && k["rev"] != null) rev = (long)k["rev"]!;
                }
                // The body carries the encrypted data and, when present, the entry's wrapped key
                // unchanged.
                var koerper = new JsonObject { ["daten"] = (string)e["daten"]! };
                var verpackt = (string?)e["schluessel"];
                if (!string.IsNullOrEmpty(verpackt)) koerper["schluessel"] = verpackt;
                int s2;
                JsonNode? d2;
                // rev 0 creates the entry with its local id; otherwise a PUT with rev lets the
                // server detect concurrent changes.
                if (rev == 0)
                {
                    koerper["id"] = id;
                    (s2, d2) = await Senden(Anfrage(HttpMethod.Post, "/eintraege", koerper));
                }
                else
                {
                    koerper["rev"] = rev;
                    (s2, d2) = await Senden(Anfrage(HttpMethod.Put, "/eintraege/" + id, koerper));
                    // Example: server geaendert 1700 against local 1650 means the server copy is
                    // adopted and counted as downloaded. With local 1800, the PUT is resent once
                    // with the server's rev; if that fails as well, the entry stays marked.
                    if (s2 == 409 && d2?["aktuell"] is JsonObject aktuell)
                    {
                        // Die neuere Fassung gewinnt – ist unsere neuer, noch einmal mit der Server-Rev senden.
                        if (((long?)aktuell["geaendert"] ?? 0) > ((long?)e["geaendert"] ?? 0))
                        {
                            Uebernehmen(e, aktuell);
                            runter++;
                            continue;
                        }
                        koerper["rev"] = (long?)aktuell["rev"] ?? rev;
                        (s2, d2) = await Senden(Anfrage(HttpMethod.Put, "/eintraege/" + id, koerper));
                    }
                }
                // Example: rev 4 was sent and the reply has no rev, so the entry gets 5.
                if (s2 is 200 or 201 &&
                    d2 is JsonObject dd)
                {
                    lock (tresor.Sperre)
                    {
                        e["rev"] = (long?)dd["rev"] ?? rev + 1;
                        e["lokal"] = false;
                        e.Remove("aktion");
                        if ((long?)dd["geaendert"] is long g) e["geaendert"] = g; // Server-Uhr gilt
                    }
                    hoch++;
                }
                else if (s2 == 401) return Fehler("anmeldung");
            }

            // 2. Lokal geänderte geteilte Einträge.
            var geteilt = tresor.Dokument["geteilt"] as JsonArray ?? new JsonArray();
            // Shared entries are only updated, never created. Failed updates keep "lokal" set and
            // are tried again next run.
            foreach (var z in geteilt.OfType<JsonObject>().Where(x => (bool?)x["lokal"] == true).ToList())
            {
                var (s, d) = await Senden(Anfrage(HttpMethod.Put, "/eintraege/" + (string)z["id"]!,
                    new JsonObject { ["daten"] = (string)z["daten"]!, ["rev"] = (long?)z["rev"] ?? 0 }));
                if (s is 200 or 201) lock (tresor.Sperre)
                    { z["lokal"] = false;
                        if (d is JsonObject dd && dd["rev"] is JsonNode rr) z["rev"] = (long)rr; }
            }
            // 0 requests the full list, either for a full sync or when no marker has been stored
            // yet.
            var seit = voll ? 0 : (tresor.Cloud?["seit"] is JsonNode s0 ? (long)s0 : 0L);
            var (sg, listeAntwort) = await Senden(Anfrage(HttpMethod.Get, seit > 0 ? $"/eintraege?seit={seit}" : "/eintraege"));
            if (sg != 200 || listeAntwort is not JsonNode antwort) return Fehler("nicht_erreichbar");
            var liste = antwort["eintraege"] as JsonArray ?? new JsonArray();
            var server = liste.OfType<JsonObject>().ToList();

            // Server-Stand übernehmen, außer wo lokal noch eine Änderung offen ist.
            lock (tresor.Sperre)
            {
                // Relies on unique ids: a duplicate makes ToDictionary throw, which ends the run
                // through the general catch with its message.
                var lokalNachId = tresor.Roh.OfType<JsonObject>().ToDictionary(x => (string)x["id"]!, x => x);
                foreach (var z in server)
                {
                    var id = (string?)z["id"];
                    if (id is null) continue;
                    lokalNachId.TryGetValue(id, out var le);
                    if (le != null && (bool?)le["lokal"] == true) continue; // eine lokale, noch unverschickte Änderung gewinnt
                    // A server deletion moves the entry into the local trash only once; a repeat
                    // report changes nothing and is not counted.
                    if ((bool?)z["geloescht"] == true)
                    {
                        // Auf dem Server gelöscht – in den lokalen Papierkorb.
                        if (le != null && le["papierkorb"] == null)
                        {
                            le["papierkorb"] = Zeit.Jetzt;
                            le["rev"] = (long?)z["rev"] ?? (long?)le["rev"] ?? 0;
                            runter++;
                        }
                        continue;
                    }
                    // An unknown id becomes a new local entry. A known entry with the same rev and
                    // data is skipped and not counted.
                    if (le == null)
                    {
                        le = new JsonObject { ["id"] = id };
                        tresor.Roh.Add(le);
                        lokalNachId[id] = le;
                    }
                    else if ((long?)le["rev"] == (long?)z["rev"] && (string?)le["daten"] == (string?)z["daten"]) continue;
                    Uebernehmen(le, z);
                    runter++;
                }

                // Ohne Änderungsmarke meldet der Server alle noch vorhandenen Einträge: Was
                // dann bei uns fehlt, ist auf dem Server gelöscht – in den lokalen Papierkorb.
                if (seit == 0)
                {
                    // Only entries that were uploaded (rev above 0), have no pending change and
                    // are not already in the trash get trashed. Entries never uploaded keep rev 0
                    // and are left alone.
                    var vorhanden = server.Select(x => (string?)x["id"]).ToHashSet();
                    foreach (var le in tresor.Roh.OfType<JsonObject>())
                    {
                        if (vorhanden.Contains((string?)le["id"])) continue;
                        if ((long?)le["rev"] > 0 && (bool?)le["lokal"] != true && le["papierkorb"] == null)
                        {
                            le["papierkorb"] = Zeit.Jetzt;
                            runter++;
                        }
                    }
                }
                // Prefers the server's own time for the next incremental request and falls back to
                // the local clock.
                tresor.Cloud!["seit"] = (long?)antwort["jetzt"] ?? Zeit.Jetzt;
            }

            var (sge, geteiltAntwort) = await Senden(Anfrage(HttpMethod.Get, "/geteilt"));
            // A failed shared-list request is ignored and the previous shared list is kept.
            if (sge == 200)
            {
                if (geteiltAntwort?["eintraege"] is JsonArray list)
                {
                    // Lokal geänderte geteilte Einträge bleiben, der Rest kommt vom Server.
                    var bisher = tresor.Dokument["geteilt"] as JsonArray ?? new JsonArray();
                    // Example: local-pending ids {B} and server list A, B, C give A and C from the
                    // server plus the local B.
                    var schonDa = bisher.OfType<JsonObject>().Where(x => (bool?)x["lokal"] == true).Select(x => (string?)x["id"]).ToHashSet();
                    var neu = new JsonArray();
                    foreach (var eintrag in list.OfType<JsonObject>()) if (!schonDa.Contains((string?)eintrag["id"])) neu.Add(eintrag.DeepClone());
                    foreach (var eintrag in bisher.OfType<JsonObject>().Where(x => schonDa.Contains((string?)x["id"]))) neu.Add(eintrag.DeepClone());
                    tresor.DokumentSetzen("geteilt", neu);
                }
            }
            // Refreshes the decrypted view, then saves the document; this runs only on the success
            // path.
            tresor.Entschluesseln();
            tresor.Sichern();
            Zuletzt = DateTimeOffset.Now;
            LetzterFehler = "";
            Status = "ok";
            return (true, "", hoch, runter);
        }
        catch (HttpRequestException) { return Fehler("nicht_erreichbar"); }
        catch (TaskCanceledException) { return Fehler("nicht_erreichbar"); }
        catch (Exception x) { return Fehler(x.Message); }
        finally { abgleich.Release(); }
    }

    /// <summary>
    /// Replaces the local copy with the server version and clears every local marker, including
    /// trash and deletion flags, so the entry counts as in sync.
    /// </summary>
    private void Uebernehmen(JsonObject lokal, JsonObject server)
    {
        lock (tresor.Sperre)
        {
            lokal["daten"] = (string?)server["daten"];
            lokal["rev"] = (long?)server["rev"] ?? 0;
            lokal["geaendert"] = (long?)server["geaendert"] ?? Zeit.Jetzt;
            // Keeps the local creation time when the server sends none, and uses the current time
            // only when neither has one.
            lokal["erstellt"] = (long?)server["erstellt"] ?? (long?)lokal["erstellt"] ?? Zeit.Jetzt;
            var s = (string?)server["schluessel"];
            // Removing the wrapped key when the server has none makes the entry decrypt with the
            // vault key.
            if (s is { Length: > 0 }) lokal["schluessel"] = s; else lokal.Remove("schluessel");
            lokal["lokal"] = false;
            lokal.Remove("aktion");
            lokal.Remove("papierkorb");
            lokal.Remove("geloescht");
        }
    }

    /// <summary>
    /// Records the error for the UI and reports zero counts, even when some entries went up before
    /// the failure.
    /// </summary>
    private (bool, string, int, int) Fehler(string f) { LetzterFehler = f; Status = "fehler"; return (false, f, 0, 0); }
}
