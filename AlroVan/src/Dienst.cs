/*
 * Runs the background side of the password manager. It auto-locks the vault, watches network
 * drives, syncs with the cloud, reacts to detected login windows, auto-types or fills credentials,
 * and reports each change to the WebView2 interface as a JSON event. Windows session, power and
 * network events from the constructor, plus the timers set up in Starten, call the shared
 * WaechterLauf and Minute routines. The fields wartendesFenster and wartenderFund hold an
 * auto-type or fill request made while the vault is locked, and NachEntsperren finishes that
 * request after unlock.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlroVan.Kern;
using Timer = System.Threading.Timer;

namespace AlroVan;

/// <summary>
/// Die Hintergrund-App: hält den Tresor (Auto-Sperre), erkennt Anmeldungen,
/// füllt ein und meldet die Verbindungen. Bedienoberfläche ist WebView2.
/// </summary>
sealed partial class Dienst : IDisposable
{
    public readonly string Daten;
    public readonly JsonDatei Einst;
    public readonly Tresor Tresor;
    public readonly Laufwerke Laufwerke;
    public readonly Cloud Cloud;
    public readonly Schnell Schnell;
    public readonly Lizenz Lizenz;
    readonly Aktualisierung update;
    readonly IHost host;
    readonly bool versteckt;
    /// <summary>
    /// waechter repeats the drive check. minute drives every periodic job in Minute. Neither exists
    /// when the service started hidden.
    /// </summary>
    Timer? waechter, minute;
    Erkennung? erkennung;
    /// <summary>
    /// Remembers one request that arrived while the vault was locked, so NachEntsperren can finish
    /// it. Each is cleared as soon as it is used.
    /// </summary>
    Erkennung.Fund? wartenderFund;
    IntPtr wartendesFenster;
    public IntPtr LetztesFremdes;
    string? updatePfad;
    int minuten = 0;
    Timer? cloudSpaeter;
    CancellationTokenSource? loginAbbruch;
    (string, string, string)? loginErgebnis;
    /// <summary>
    /// Declared volatile because a worker thread sets it while other threads read it.
    /// </summary>
    volatile bool helloLaeuft;
    Anhaenge? anhaenge;
    WindowsWache? wache;
    bool schnellWartet;
    Zweitfaktor? zweit;
    IntPtr schnellFenster;
    /// <summary>
    /// Records whether the interface was visible before it was pulled forward for unlock, so it can
    /// be hidden again afterwards.
    /// </summary>
    bool WarSichtbar = true;
    /// <summary>
    /// Allows only one cloud sync at a time. CloudAbgleich does not wait for it: if it is taken,
    /// that call is skipped.
    /// </summary>
    readonly SemaphoreSlim cloudSperre = new(1, 1);
    readonly Dictionary<string, List<JsonObject>> importPuffer = new();
    readonly SemaphoreSlim wacheSperre = new(1, 1);
    /// <summary>
    /// Records in-app activity, set through Aktiv. Leerlauf compares it with the system-wide last
    /// input time.
    /// </summary>
    DateTime letzteAktivitaet = DateTime.UtcNow;

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO l);

    public Dienst(string daten, IHost host, bool versteckt)
    {
        Daten = daten; this.host = host; this.versteckt = versteckt;
        Directory.CreateDirectory(daten);
        Einst = new JsonDatei(Path.Combine(daten, "einstellungen.json"));
        Tresor = new Tresor(daten);
        Laufwerke = new Laufwerke(daten, new WinLaufwerke());
        Cloud = new Cloud(Tresor, daten);
        Schnell = new Schnell(daten);
        Lizenz = new Lizenz(daten);
        update = new Aktualisierung(Lizenz);
        Autostart.Umziehen();

        Laufwerke.Geaendert += () => Ereignis("laufwerke", new { liste = Laufwerke.Uebersicht() });
        Microsoft.Win32.SystemEvents.SessionSwitch += (_, e) =>
        {
            // Locking Windows, or suspending the machine below, locks an open vault unless the
            // user turned that off. Logon and unlock run a forced drive check.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock
                && Einst.Schalter("sperrenBeiWindowsSperre", true) && Tresor.Offen) Sperren();
            if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLogon or Microsoft.Win32.SessionSwitchReason.SessionUnlock)
                _ = WaechterLauf(true);
        };
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend && Einst.Schalter("sperrenBeiWindowsSperre", true) && Tresor.Offen) Sperren();
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                _ = Task.Delay(8000).ContinueWith(_ => WaechterLauf(true));
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (e.IsAvailable) _ = Task.Delay(5000).ContinueWith(_ => WaechterLauf(true));
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
            _ = Task.Delay(6000).ContinueWith(_ => WaechterLauf(false));
    }

    public void Starten()
    {
        // A hidden instance starts no timers, no license check and no login detection.
        if (versteckt) return;
        _ = Task.Delay(3000).ContinueWith(_ => WaechterLauf());
        // The check interval is clamped to 20–3600 seconds. A setting of 10 becomes 20, and a
        // missing setting gives 60.
        int sek = Math.Clamp(Einst.Zahl("waechterSekunden", 60), 20, 3600);
        waechter = new Timer(_ => _ = WaechterLauf(), null, TimeSpan.FromSeconds(sek), TimeSpan.FromSeconds(sek));
        // The first tick comes after 30 s, then one tick per minute. Minute counts these ticks to
        // schedule its jobs.
        minute = new Timer(_ => Minute(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
        _ = Task.Run(async () => { try { await Lizenz.Nachpruefen(); Ereignis("lizenz", LizenzInfo()); } catch { } update.Aufraeumen(); });

        // Detection asks its callbacks on each run, so changes to the settings or license apply
        // without a restart. Results are marshalled to the UI thread.
        erkennung = new Erkennung(
            () => Einst.Schalter("erkennung", true) && Lizenz.Darf(),
            () => Ausnahmen(),
            f => host.Ui(() => Erkannt(f)));
        erkennung.Starten();
    }

    string[] Ausnahmen()
    {
        // Appends the user's exceptions to the built-in list, split on comma, semicolon or
        // newline. " Notepad.EXE" becomes "notepad". Empty entries are dropped.
        return Erkennung.Standard.Concat(Einst.Text("erkennungAusnahmen", "").Split(',', ';', '\n')
            .Select(x => x.Trim().ToLowerInvariant().Replace(".exe", "")))
            .Where(x => x != "").ToArray();
    }

    void Minute()
    {
        // minuten counts ticks since Starten, and the modulo tests below build a schedule from it.
        // With cloudMinuten 3, sync runs at minutes 3, 6, 9 and so on. The hourly jobs run at 60,
        // 120 and so on. The daily attachment cleanup runs at 5, 1445 and so on, offset so it does
        // not share a tick with the hourly jobs.
        minuten++;
        int min = Einst.Zahl("sperrenNach", 15);
        // A value of 0 or less for sperrenNach turns auto-lock off.
        if (Tresor.Offen && min > 0 && Leerlauf() > TimeSpan.FromMinutes(min)) Sperren();
        if (Tresor.Offen && Cloud.Verbunden && minuten % Math.Clamp(Einst.Zahl("cloudMinuten", 3), 1, 60) == 0 && Lizenz.Darf())
            CloudAbgleich();
        if (minuten % 60 == 0) { Tresor.PapierkorbAufraeumen(); AutoSicherung(); }
        // Runs on the thread pool so a slow check does not hold up this timer callback.
        if (minuten % Math.Clamp(Einst.Zahl("wacheMinuten", 2), 1, 60) == 0) _ = Task.Run(WacheLauf);
        if (minuten == 2 || minuten % 720 == 0) AblaufPruefen();  // kurz nach dem Start, danach zweimal täglich
        if (minuten % 1440 == 5 && Tresor.Offen)                  // einmal am Tag, leise
        { try { AnhaengeAufraeumen(); } catch { } }
        // Re-checks the license once a day, or in the hourly tick when the license reports the
        // check is due.
        if (minuten % 1440 == 0 || (minuten % 60 == 0 && Lizenz.NachpruefenFaellig()))
            _ = Task.Run(async () => { try { await Lizenz.Nachpruefen(); Ereignis("lizenz", LizenzInfo()); } catch { } });
    }

    public void Aktiv() => letzteAktivitaet = DateTime.UtcNow;
    TimeSpan Leerlauf()
    {
        // Idle time is the smaller of in-app inactivity and system-wide input idle. If the Windows
        // call fails, only the in-app value is used.
        var tastatur = DateTime.UtcNow - letzteAktivitaet;
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (GetLastInputInfo(ref li))
            {
                // The unchecked uint subtraction keeps the result right when the tick counter
                // wraps. A tick count of 10000 and a last input of 4000 give 6 s idle.
                var benutzer = TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)li.dwTime)));
                return benutzer < tastatur ? benutzer : tastatur;
            }
        }
        catch { }
        return tastatur;
    }

    public void Ereignis(string e, object d)
    {
        // Sends {"e":name,"d":payload} to the interface. Send failures are swallowed so a closed
        // view cannot break a background job.
        try { host.Senden(JsonSerializer.Serialize(new { e, d }, Json)); } catch { }
    }
    bool En => Einst.Text("sprache", "de") == "en";

    // ==================== Tresor und Cloud ====================
    async Task WaechterLauf(bool erzwingen = false)
    {
        // Skips silently when no drives are configured, when the license or setting forbids it, or
        // in a hidden instance.
        if (versteckt || Laufwerke.Anzahl == 0 || !Lizenz.Darf() || !Einst.Schalter("waechterAn", true)) return;
        try
        {
            var (gut, gesamt) = await Laufwerke.Pruefen(null, erzwingen);
            Ereignis("laufwerke", new { liste = Laufwerke.Uebersicht(), gut, gesamt });
            // Shows a hint only when the connected count changes. The first check (letzterGut −1)
            // with 3 of 3 is silent, and 2 of 3 warns. A later change from 2 to 3 reports that
            // everything is connected again.
            if (gut != letzterGut && Einst.Schalter("lwMeldung", true))
            {
                if (letzterGut >= 0 || gut < gesamt)
                {
                    if (gut < gesamt)
                        host.Hinweis(En ? $"Network drives: only {gut} of {gesamt} connected. LANVEDOR Passwortmanager keeps trying."
                                        : $"Netzlaufwerke: nur {gut} von {gesamt} verbunden. LANVEDOR Passwortmanager versucht es weiter.", true);
                    else if (letzterGut < gesamt) host.Hinweis(En ? "All network drives are connected again." : "Alle Netzlaufwerke sind wieder verbunden.", false);
                }
            }
            letzterGut = gut;
        }
        catch { }
    }

    int letzterGut = -1;   // -1 = noch nicht geprüft; für einmalige Hinweise

    public static int Kommandozeile(string daten, string? nur)
    {
        // Command-line drive check that runs without the service. It blocks on each async check.
        // It exits with 2 when the argument matches no drive by letter, path or name, with 1 when
        // some drive stays disconnected, and with 0 otherwise.
        var lw = new Laufwerke(daten, new WinLaufwerke());
        var ziele = nur == null ? null :
            lw.Uebersicht().OfType<JsonObject>()
              .Where(x => string.Equals((string)x["buchstabe"]!, Laufwerke.BuchstabeNorm(nur), StringComparison.OrdinalIgnoreCase)
                       || string.Equals((string)x["pfad"]!, nur, StringComparison.OrdinalIgnoreCase)
                       || string.Equals((string)x["name"]!, nur, StringComparison.OrdinalIgnoreCase))
              .Select(x => (string)x["id"]!).ToList();
        if (ziele != null && ziele.Count == 0) return 2;
        int gut = 0, gesamt = 0;
        if (ziele == null)
        {
            (gut, gesamt) = lw.Pruefen(null, false).GetAwaiter().GetResult();
        }
        else foreach (var id in ziele)
        {
            var (g, a) = lw.Pruefen(id, false).GetAwaiter().GetResult();
            gut += g; gesamt += a;
        }
        return gut == gesamt ? 0 : 1;
    }

    public void Sperren()
    { Tresor.Sperren(); Ereignis("gesperrt", new { }); }

    void NachEntsperren()
    {
        Aktiv();
        // The quick-unlock store is checked against a copy of the new key. If the check fails, PIN
        // and Windows Hello were reset and the user is told so.
        if (!Schnell.Pruefen(Tresor.SchluesselKopie()))
            Ereignis("hinweis", new { text = En ? "PIN and Windows Hello were reset because the vault key changed." : "PIN und Windows Hello wurden zurückgesetzt, weil sich der Tresorschlüssel geändert hat." });
        Tresor.PapierkorbAufraeumen();
        if (Cloud.Verbunden && Lizenz.Darf()) CloudAbgleich();
        // Wartet nach dem Entsperren ein Autotype-Wunsch: Oberfläche wieder verstecken, wenn sie
        // vorher nicht sichtbar war, und die Anmeldung einsetzen.
        if (wartendesFenster != IntPtr.Zero)
        {
            // The field is cleared before the UI work so a later unlock cannot type into the same
            // window again. The 250 ms pause lets the interface hide first, so the target window
            // gets focus.
            var fenster = wartendesFenster; wartendesFenster = IntPtr.Zero;
            host.Ui(() =>
            {
                if (!WarSichtbar) host.Verstecken();
                _ = Task.Run(() => { Thread.Sleep(250); host.Ui(() => AutoEingabeFuer(fenster)); });
            });
        }
        NachEntsperrenWeiter();
        if (wartenderFund != null)
        {
            var f = wartenderFund; wartenderFund = null;
            host.Ui(() => { if (!WarSichtbar) host.Verstecken(); Tippen.NachVorn(f.Fenster); Erkannt(f); });
        }
    }

    async Task<object> CloudAbgleich(bool voll = false)
    {
        // A zero timeout returns at once if another sync holds the lock. Callers then get ok=false
        // with "laeuft" instead of a second, overlapping sync.
        if (!await cloudSperre.WaitAsync(0))
            return new { ok = false, fehler = "laeuft" };
        try
        {
            Ereignis("cloud", CloudInfo("laeuft"));
            var (ok, fehler, hoch, runter) = await Cloud.Abgleichen(voll);
            Ereignis("cloud", CloudInfo());
            // Tells the interface to reload the vault only when entries were actually uploaded or
            // downloaded.
            if (runter > 0 || hoch > 0) Ereignis("tresor", new { });
            return new { ok, fehler, hoch, runter };
        }
        finally { cloudSperre.Release(); }
    }
    void CloudBald()
    {
        if (!Cloud.Verbunden) return;
        cloudSpaeter?.Dispose();
        // Debounces sync requests. Each call replaces the pending one-shot timer, so a burst of
        // changes leads to a single sync 2.5 s after the last call.
        cloudSpaeter = new Timer(_ => _ = CloudAbgleich(), null, 2500, Timeout.Infinite);
    }
    object CloudInfo(string? status = null) => new
    {
        verbunden = Cloud.Verbunden,
        adresse = Cloud.Adresse,
        benutzer = Cloud.Benutzer,
        status = status ?? Cloud.Status,
        zuletzt = Cloud.Zuletzt?.ToString("o"),
        fehler = Cloud.LetzterFehler,
    };

    // ==================== Hinweise & Autofill ====================

    public void AutoEingabeTaste()
    {
        var fg = Tippen.GetForegroundWindow();
        // Ignores the hotkey when this app's own window or no window has focus.
        if (fg == host.Fenster || fg == IntPtr.Zero) return;
        AutoEingabeFuer(fg);
    }

    void AutoEingabeFuer(IntPtr fg)
    {
        if (!Lizenz.Darf())
        { host.Hinweis(En ? "Trial expired: auto-type needs a LANVEDOR token." : "Probezeit abgelaufen: Auto-Eingabe braucht einen LANVEDOR-Token.", true); return; }
        if (!Tresor.Offen)
        {   // erst entsperren, danach einsetzen
            // Remembers the target and the current visibility, then asks for unlock.
            // NachEntsperren types into this window after unlock.
            wartendesFenster = fg;
            WarSichtbar = host.Sichtbar;
            host.Nachvorn();
            Ereignis("entsperrenFuer", new { titel = Tippen.Titel(fg) });
            return;
        }
        var titel = Tippen.Titel(fg);
        var (_, prozess) = Tippen.Prozess(fg);
        var kand = Treffer.Suchen(Tresor.Alle(), titel, prozess);
        // Types directly only for a single candidate scoring at least 55. That is stricter than
        // the 45 used for detected logins.
        if (kand.Count == 1 && kand[0].Punkte >= 55)
        {   // eindeutiger Treffer: direkt einsetzen (kurz Zeit geben, bis der Tastendruck los ist)
            _ = Task.Run(() => Tippe(fg, kand[0].Id));
            return;
        }
        // Candidates go to the picker. With no candidates this list is empty, and the floating
        // hint offers to create an entry or open search instead.
        var liste = (kand.Count > 0 ? kand : Tresor.Alle()
                .Select(x => new Treffer.Kandidat(x.Id, (string?)x.Klartext["name"] ?? "", (string?)x.Klartext["benutzer"] ?? "", 0))
                .OrderBy(k => k.Name).Take(0))
            .Select(k => (id: k.Id, name: k.Name, benutzer: k.Benutzer)).ToList();
        if (liste.Count == 0)
        {
            var w = new Schwebehinweis(host.Farben, (En ? "No entry for: " : "Kein Eintrag für: ") + Kurz(titel, 40),
                new() { (En ? "Create" : "Neu anlegen", true, () => NeuFuer(titel, prozess)), (En ? "Search" : "Suchen", false, () => { host.Nachvorn(); Ereignis("suche", new { text = "" }); }) },
                new Rectangle(Cursor.Position, new Size(1, 1)));
            w.Show();
            return;
        }
        new Auswahl(host.Farben, En ? "Choose login" : "Anmeldung wählen", liste,
            id => { if (id != null) _ = Task.Run(() => Tippe(fg, id)); }).Show();
    }
    /// <summary>
    /// Truncates to n characters including the ellipsis, so Kurz("abcdef", 4) gives "abc…".
    /// </summary>
    static string Kurz(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";

    void NeuFuer(string titel, string prozess)
    {
        host.Nachvorn();
        // Proposes the last part of the window title as the name, so "Inbox - Mail" suggests
        // "Mail". Without a separator the whole title is used.
        Ereignis("neuFuer", new { name = titel.Split(new[] { " - ", " – ", " | " }, StringSplitOptions.None).LastOrDefault()?.Trim() ?? titel, fenster = titel, programm = prozess });
    }

    void Tippe(IntPtr fg, string id)
    {
        var e = Tresor.Holen(id); if (e == null) return;
        // The entry's own sequence wins over the global default. The TOTP code is computed only if
        // the sequence asks for it.
        var folge = Treffer.Folge((string?)e["autotype"] ?? Einst.Text("autotypeFolge", "{BENUTZER}{TAB}{PASSWORT}{ENTER}"), e,
            () => TotpCode(e));
        // The first pause lets the hotkey keys be released. Typing is abandoned if the target
        // window cannot be brought to the front.
        Thread.Sleep(120);
        if (!Tippen.NachVorn(fg)) return;
        Thread.Sleep(150);
        Tippen.Folge(folge);
    }

    static string TotpCode(JsonObject e)
    {
        // Gives an empty string for a missing secret or any failure, so a bad TOTP setting never
        // stops typing.
        try { var s = (string?)e["totp"]; return s is { Length: > 0 } ? Krypto.Totp(s).code : ""; }
        catch { return ""; }
    }

    /// <summary>Erkanntes Anmeldefenster: Hinweis mit den passenden Aktionen zeigen.</summary>
    void Erkannt(Erkennung.Fund f)
    {
        if (!Tresor.Offen)
        {
            // While locked, only an "Unlock" hint is shown. It stores the find so NachEntsperren
            // can show the fill hint after unlock.
            if (!Einst.Schalter("erkennungGesperrt", true)) return;
            new Schwebehinweis(host.Farben, En ? "LANVEDOR Passwortmanager: login detected" : "LANVEDOR Passwortmanager: Anmeldung erkannt",
                new() { (En ? "Unlock" : "Entsperren", true, () => { wartenderFund = f; WarSichtbar = host.Sichtbar; host.Nachvorn(); Ereignis("entsperrenFuer", new { titel = f.Titel }); }) },
                Rahmen(f)).Show();
            return;
        }
        var kand = Treffer.Suchen(Tresor.Alle(), f.Titel, f.Prozess, f.Text).Where(k => k.Punkte >= 45).ToList();
        // Aktionen je Lage: findet der Tresor Anmeldungen, steht "Ausfüllen" immer an erster Stelle.
        var aktionen = new List<(string Text, bool Fett, Action? Tue)>();
        if (kand.Count == 1)
            aktionen.Add(((En ? "Fill in" : "Ausfüllen") + (kand[0].Benutzer != "" ? " · " + Kurz(kand[0].Benutzer, 22) : ""), true, () => Fuellen(f, kand[0].Id)));
        else if (kand.Count > 1)
            aktionen.Add(((En ? $"Fill in ({kand.Count})" : $"Ausfüllen ({kand.Count})"), true, () => new Auswahl(host.Farben, En ? "Choose login" : "Anmeldung wählen",
                kand.Select(k => (k.Id, k.Name, k.Benutzer)).ToList(), id => { if (id != null) Fuellen(f, id); }).Show()));
        // "New" is shown in bold only when no login matched. Otherwise "Fill in" is the prominent
        // action.
        aktionen.Add((En ? "New" : "Neu", kand.Count == 0, () => NeuFuer(f.Titel, f.Prozess)));

        var titel = kand.Count == 1 ? Kurz(kand[0].Name, 34) : kand.Count > 1 ? (En ? "Logins found" : "Anmeldungen gefunden") : (En ? "Login detected" : "Anmeldung erkannt");
        new Schwebehinweis(host.Farben, titel, aktionen, Rahmen(f)).Show();
    }

    /// <summary>
    /// Falls back to a 1×1 rectangle at the mouse when detection reported no window frame.
    /// </summary>
    static Rectangle Rahmen(Erkennung.Fund f) => f.Rahmen.IsEmpty ? new Rectangle(Cursor.Position, new Size(1, 1)) : f.Rahmen;

    void Fuellen(Erkennung.Fund f, string id)
    {
        var e = Tresor.Holen(id); if (e == null) return;
        // Fills on the thread pool, and a missing field gives an empty string. Typing never blocks
        // the UI thread.
        _ = Task.Run(() => Erkennung.Ausfuellen(f.Feld, f.Fenster, (string?)e["benutzer"] ?? "", (string?)e["passwort"] ?? ""));
    }

    // ==================== Aktionen aus der Oberfläche ====================

    Timer? ablageTimer;
    /// <summary>Zwischenablage: nach eingestellter Zeit wieder leeren; vom Verlauf und von der Cloud-Zwischenablage ausgenommen.</summary>
    void Kopieren(string text)
    {
        host.Ui(() =>
        {
            var dobj = new DataObject();
            dobj.SetText(text);
            // Besides the text, the data object carries the named Windows formats that keep the
            // value out of clipboard monitoring, history and cloud clipboard sync. SetDataObject
            // retries 5 times, 60 ms apart, when another process holds the clipboard.
            dobj.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[] { 1, 0, 0, 0 }));
            dobj.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[] { 0, 0, 0, 0 }));
            dobj.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[] { 0, 0, 0, 0 }));
            try { Clipboard.SetDataObject(dobj, true, 5, 60); } catch { }
        });
        int sek = Einst.Zahl("ablageSekunden", 20);
        ablageTimer?.Dispose();
        // Clears after the set number of seconds, but only if the clipboard still holds this text,
        // so something the user copied later survives. A value of 0 or less keeps the text. A new
        // copy replaces the pending timer.
        if (sek > 0) ablageTimer = new Timer(_ => host.Ui(() => { try { if (Clipboard.ContainsText() && Clipboard.GetText() == text) Clipboard.Clear(); } catch { } }), null, sek * 1000, Timeout.Infinite);
    }

    /// <summary>Automatische Sicherung: höchstens einmal am Tag in den eingestellten Ordner.
    /// Behält nur die letzten N Sicherungen (Einstellung, 3–365).</summary>
    void AutoSicherung()
    {
        try
        {
            var ordner = Einst.Text("sicherungOrdner", "");
            if (ordner == "" || !Einst.Schalter("sicherungAuto", true) || !Tresor.Eingerichtet) return;
            var zuletzt = DateTime.TryParse(Einst.Text("sicherungZuletzt", ""), out var z) ? z : DateTime.MinValue;
            // Minute calls this hourly. The 23-hour gap limits it to one backup a day while
            // tolerating small clock drift.
            if (DateTime.Now - zuletzt < TimeSpan.FromHours(23)) return;   // höchstens einmal am Tag
            if (!Directory.Exists(ordner)) { Einst.Setzen("sicherungFehler", "Ordner nicht erreichbar: " + ordner); return; }
            // Writes the vault backup, then copies the attachments alongside the path it returns.
            AnhaengeSichern(Tresor.SicherungNach(ordner));
            int anz = Math.Clamp(Einst.Zahl("sicherungAnzahl", 30), 3, 365);
            // File names are sorted in descending order and the first anz are kept, with anz
            // clamped to 3–365. Each older backup is deleted along with its "-Anhaenge.zip"
            // companion, and a failed delete is skipped.
            foreach (var alt in Directory.GetFiles(ordner, "LANVEDOR-Passwortmanager-Sicherung-*.glxpw").OrderByDescending(x => x).Skip(anz))
            { try { File.Delete(alt); File.Delete(Path.ChangeExtension(alt, null) + "-Anhaenge.zip"); } catch { } }
            Einst.Setzen("sicherungZuletzt", DateTime.Now.ToString("o"));
            Einst.Setzen("sicherungFehler", "");
        }
        catch (Exception ex) { Einst.Setzen("sicherungFehler", ex.Message); }
    }

    /// <summary>Stimmen die Passwortmanager-Sperren aller Browser noch?</summary>
    static bool BrowserSchutzAn() =>
        BrowserRichtlinien.All(b =>
        {
            using var schluessel = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(b.Ordner);
            // The protection counts as on only if every policy key exists and holds the DWORD 0. A
            // missing key or value counts as off.
            return schluessel?.GetValue("PasswordManagerEnabled") is int zahl
                && zahl == 0;
        });

    /// <summary>Schaltet bzw. loest allen bekannten Browsern die Schutzsperre.</summary>
    static void BrowserSchutz(bool an)
    {
        foreach (var b in BrowserRichtlinien)
        {
            try
            {
                using var schluessel = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(b.Ordner)!;
                if (an)
                {
                    // Turning it on writes 0 for both the password manager and leak detection
                    // policies. Turning it off removes both values, and a missing value is no
                    // error.
                    schluessel.SetValue("PasswordManagerEnabled", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    schluessel.SetValue("PasswordLeakDetectionEnabled", 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
                else
                {
                    schluessel.DeleteValue("PasswordManagerEnabled", false);
                    schluessel.DeleteValue("PasswordLeakDetectionEnabled", false);
                }
            }
            catch {   // ein Browser fehlt oder ist nicht erreichbar; die anderen bleiben unberuehrt
            }
        }
    }
}
