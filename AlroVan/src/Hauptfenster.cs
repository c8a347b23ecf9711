/*
 * Hosts the program's web interface in a borderless WinForms window. A WebView2 control loads
 * pages from embedded resources under one fixed address, and JSON messages travel both ways:
 * messages whose "m" starts with "fenster." are handled here as window actions, and every other
 * message is passed to the Dienst object, whose answer is posted back to the page. The window also
 * owns a tray icon whose menu is rebuilt on each opening, two global hotkeys, and a foreground
 * hook that records the last foreign window. The constructor sets colors, position and start mode,
 * Load runs Einrichten, HandleCreated registers the hotkeys and the hook, and FormClosing either
 * hides to the tray or tears everything down through Aufraeumen. Calls from other threads reach
 * the UI thread via BeginInvoke, through Ui and Senden.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvedorGemeinsam;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlroVan;

/// <summary>
/// Das Fenster mit der LANVEDOR-Oberfläche.
/// Das Fenster behält seine eigene Rahmenlosigkeit und Farbe.
/// </summary>
internal sealed class Hauptfenster : Form, IHost
{
    /// <summary>
    /// Every request under this prefix is intercepted by Datei and served from embedded resources;
    /// a navigation to any URI not starting with it is cancelled and handed to Oeffnen.
    /// </summary>
    private const string Adresse = "https://oberflaeche.example/";
    private readonly string daten;
    /// <summary>
    /// When true the window lives off-screen and transparent, with no taskbar entry, no tray icon,
    /// no hotkeys and no foreground hook, and Nachvorn does nothing.
    /// </summary>
    private readonly bool versteckt;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly NotifyIcon symbol = new();
    private readonly Dienst dienst;
    private readonly Farben farben = new();
    private readonly Menue menueFarben = new();
    /// <summary>
    /// bereit turns true when the page sends "fenster.bereit"; before that, size changes and hotkey
    /// conflicts are not reported. wirklichBeenden forces the next close to really close,
    /// symbolHinweis limits the tray balloon to one per run, and imTrayStart is the tray-start flag
    /// after the settings override.
    /// </summary>
    private bool bereit, wirklichBeenden, symbolHinweis, imTrayStart;
    /// <summary>
    /// Advanced with Schritt(2) once the browser exists and Schritt(3) after navigation, and
    /// dismissed with Fertig when the page is ready or the runtime is missing.
    /// </summary>
    private LanvedorStartBild? startBild;

    /// <summary>Wann das Fenster zuletzt vorne aktiviert wurde.</summary>
    public DateTime ZuletztAktiviert { get; private set; } = DateTime.MinValue;


    /// <summary>
    /// ReleaseCapture and SendMessage let Systemschleife hand a mouse press over to Windows' own
    /// move and resize handling.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint h);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint h, ref Raender r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
    private const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2, WM_SIZE = 0x0005, WM_HOTKEY = 0x0312;
    /// <summary>
    /// Set by the page's close button or the system close command; Schliessen reads and clears it,
    /// so only those closes can be turned into hiding in the tray.
    /// </summary>
    private bool eigenesSchliessen;

    /// <summary>
    /// wecker is watched by a background thread for the lifetime of the window; imTray asks for a
    /// start in the tray, which the setting "fensterBeimStart" can override.
    /// </summary>
    public Hauptfenster(string daten, EventWaitHandle wecker, bool versteckt, bool imTray)
    {
        this.daten = daten;
        this.versteckt = versteckt;
        // beim Hervorholen zeigt Windows den Titel in der Taskleiste.
        Text = "LANVEDOR Passwortmanager"; Icon = ProgrammSymbol.Laden() ?? Icon;
        // The icon is loaded again once the window is shown and replaced only when loading returns
        // one.
        Shown += (_, _) => { var i = ProgrammSymbol.Laden(); if (i != null) Icon = i; };
        FormBorderStyle = FormBorderStyle.None;
        MinimumSize = new Size(940, 600);
        StartPosition = FormStartPosition.Manual;

        // Dienst must exist before the colors and Lage, because both read their values from
        // dienst.Einst.
        dienst = new Dienst(daten, this, versteckt);
        // der Hintergrund steht vor dem ersten Bild da, sonst blitzt dunkles Windows-Grau auf, bis die Seite den gespeicherten Satz schickt.
        BackColor = Farbe(dienst.Einst.Text("hgFarbe", "#070d16"));
        farben.Hg = BackColor;
        // An invalid stored color does not throw, because Farbe falls back to a fixed dark color.
        farben.Akzent = Farbe(dienst.Einst.Text("akzentFarbe", "#18c8ff"));
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        // Lage sets Bounds first; a visible start then maximizes over them, and RestoreBounds
        // keeps the stored size for LageMerken.
        Lage();
        if (!versteckt) WindowState = FormWindowState.Maximized;
        // Hidden mode parks the window far outside every screen with opacity 0, so it can run
        // without ever appearing.
        if (versteckt) { ShowInTaskbar = false; Opacity = 0; WindowState = FormWindowState.Normal; Location = new Point(-32000, -32000); }
        // A true "fensterBeimStart" setting turns a tray start into a normal start.
        if (imTray && dienst.Einst.Schalter("fensterBeimStart", false)) imTray = false;
        imTrayStart = imTray;
        // der Ladebildschirm. Ganz oben im LANVEDOR-Hintergrund mit dem Programmbild, bevor das Fenster da ist.
        startBild = new LanvedorStartBild(this, "LANVEDOR Passwortmanager", ProgrammSymbol.Laden(), BackColor, farben.Akzent, Englisch, 4, !imTray && !versteckt);
        // das Symbol steht sofort da.
        if (!versteckt) Infobereich();

        // Einrichten runs once the form loads, so the browser is created only after the window has
        // its handle and size.
        Load += async (_, _) => await Einrichten();
        Resize += (_, _) => WebZeigen();
        // Posting WebZeigen lets the visibility change finish before the browser is resized and
        // redrawn.
        VisibleChanged += (_, _) => { if (Visible) BeginInvoke(new Action(WebZeigen)); };
        // der Start holt das Fenster nach vorne, ein Hintergrundstart bleibt im Tray.
        if (!imTray && !versteckt)
        {
            // Only a normal visible start pulls the window forward; tray and hidden starts skip
            // this handler.
            Shown += (_, _) =>
            {
                Nachvorn();
                // nach einem Moment nachsehen, ob das Fenster wirklich groß vorne steht.
                var wach = new System.Windows.Forms.Timer { Interval = 600 };
                // The timer disposes itself on its first tick, so this check runs once; if the
                // window is still not maximized after 600 ms, Nachvorn is tried again.
                wach.Tick += (_, _) =>
                {
                    wach.Dispose();
                    if (WindowState != FormWindowState.Maximized) Nachvorn(); else WebZeigen();
                };
                wach.Start();
            };
        }
        // Schliessen decides whether a close hides the window in the tray or really ends the
        // program.
        FormClosing += Schliessen;
        // Starting minimized lets Show create the handle without a visible flash; Shown then hides
        // the window and restores the previous state, so a later Nachvorn can show it.
        if (imTray && !versteckt)
        {
            // einmal anzeigen und gleich verbergen, damit .NET das Handle anlegt.
            var war = WindowState;
            WindowState = FormWindowState.Minimized;
            Shown += (_, _) => { Hide(); WindowState = war; };
        }

        // Ein zweiter Aufruf holt diese Kopie nach vorne.
        new Thread(() =>
        {
            // Each signal of wecker posts Nachvorn to the UI thread; a failing BeginInvoke, for
            // example after disposal, is swallowed, and the thread is a background thread, so it
            // never keeps the process alive.
            while (wecker.WaitOne()) try { BeginInvoke(new Action(Nachvorn)); } catch { }
        })
        { IsBackground = true }.Start();

        // die überwachte Taste erst nach dem Anlegen an Windows geben, sonst hat sie kein Ziel.
        HandleCreated += (_, _) => { TasteAnmelden(); VordergrundBeobachten(); };
    }

    /// <summary>
    /// Accepts strings such as "#18c8ff"; any parse failure returns RGB 7,13,22, which equals the
    /// default "#070d16".
    /// </summary>
    private static Color Farbe(string hex)
    {
        try { return ColorTranslator.FromHtml(hex); } catch { return Color.FromArgb(7, 13, 22); }
    }

    /// <summary>
    /// The default is 1360×860 centered in the primary working area and clipped to it; for a
    /// 1920×1040 area at 0,0 that gives x 280, y 90. A stored rectangle replaces it only if it
    /// touches some screen's working area and is at least 600×400; missing keys read as 0 and fail
    /// that size check, and any read error keeps the default.
    /// </summary>
    private void Lage()
    {
        var ar = Screen.PrimaryScreen!.WorkingArea;
        var gr = new Rectangle(ar.X + (ar.Width - 1360) / 2, ar.Y + (ar.Height - 860) / 2,
            Math.Min(1360, ar.Width), Math.Min(860, ar.Height));
        try
        {
            if (dienst.Einst.Lesen()["fenster"] is JsonObject f)
            {
                var alt = new Rectangle(f["x"]?.GetValue<int>() ?? 0, f["y"]?.GetValue<int>() ?? 0, f["b"]?.GetValue<int>() ?? 0, f["h"]?.GetValue<int>() ?? 0);
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(alt)) && alt.Width >= 600 && alt.Height >= 400) gr = alt;
            }
        }
        catch { }
        Bounds = gr;
    }

    /// <summary>
    /// Without an installed WebView2 runtime the splash closes, a floating note offers download or
    /// quit, and the method returns before any browser is created.
    /// </summary>
    private async Task Einrichten()
    {
        string? webVersion = null;
        try { webVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { }
        if (string.IsNullOrEmpty(webVersion))
        {
            // das fehlt auf einem frischen Windows 10. Die Laufzeit ist kostenlos und gehört nicht zum Programm.
            startBild?.Fertig();
            var en = Englisch;
            var f = new Schwebehinweis(farben,
                en ? "LANVEDOR Passwortmanager needs the Microsoft WebView2 runtime." : "LANVEDOR Passwortmanager braucht die Microsoft-WebView2-Laufzeit.",
                [(en ? "Download" : "Herunterladen", true, () => { Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); Beenden(); }),
                 (en ? "Quit" : "Beenden", false, Beenden)],
                new Rectangle(Screen.PrimaryScreen!.WorkingArea.Width / 2 - 160, Screen.PrimaryScreen.WorkingArea.Height / 2, 320, 1));
            f.Show();
            return;
        }
        // A non-empty GLXPW_DATEN puts the browser profile inside the data folder; otherwise it
        // goes under the local application data folder.
        var cache = Environment.GetEnvironmentVariable("GLXPW_DATEN") is { Length: > 0 }
            ? Path.Combine(daten, "WebView2") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEDOR Passwortmanager", "WebView2");
        // Englisch stellt die Sprachlage von Chrome um. Der Standard ist Deutsch.
        var sprache = dienst.Einst.Text("sprache", "de") == "en" ? "en-US,en,de-DE,de" : "de-DE,de,en-US,en";
        // The language order is passed as a browser argument, so the page sees it as its preferred
        // languages.
        var env = await CoreWebView2Environment.CreateAsync(null, cache,
            new CoreWebView2EnvironmentOptions("--accept-lang=" + sprache));
        // The control is usable only after this await; WebZeigen then gives it the full client
        // area.
        await web.EnsureCoreWebView2Async(env);
        startBild?.Schritt(2);
        WebZeigen();

        var wv = web.CoreWebView2;
        // The counter lives as long as the browser and is never reset, so after three reloads
        // every further crash is ignored.
        var neuGeladen = 0;
        wv.ProcessFailed += (_, e) =>
        {
            // ist der ganze Browser weg, hilft kein Neuladen.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
            // ein abgestürzter Teil: höchstens dreimal neu laden
            if (++neuGeladen > 3) return;
            // The reload is posted to the UI thread, and any exception from it is swallowed.
            BeginInvoke(new Action(() => { try { web.CoreWebView2?.Reload(); WebZeigen(); } catch { } }));
        };
        // The default menu stays enabled; the handler below decides whether the built-in menu or
        // the page's own menu is used.
        wv.Settings.AreDefaultContextMenusEnabled = true;
        // In normal use the built-in menu is never shown. For editable targets the items are
        // collected, the request is held open with a deferral, and the page draws the menu; its
        // choice comes back as "fenster.textMenueWahl" into TextMenueAbschliessen.
        wv.ContextMenuRequested += (_, e) =>
        {
            // im Entwicklermodus bleibt das volle Menü.
            if (Environment.GetEnvironmentVariable("GLXPW_ENTWICKLER") == "1") return;
            e.Handled = true; // das Menü von WebView2 nie anzeigen
            if (!e.ContextMenuTarget.IsEditable) return;  // außerhalb von Eingabefeldern kein Menü.
            TextMenueAbschliessen(-1);  // ein noch offenes Menü fällt durch, bevor das neue angelegt wird.
            // Die Einträge gehen mit den Webview-Befehlsnummern an die Seite.
            var punkte = new List<object>();
            // Example of the label cleanup: "R&&D &Paste" becomes "R\x01D &Paste", then "R\x01D
            // Paste", then "R&D Paste".
            foreach (var p in e.MenuItems)
            {
                switch (p.Kind)
                {
                    // Separators go to the page as art "-" and carry no command number.
                    case CoreWebView2ContextMenuItemKind.Separator: punkte.Add(new { art = "-" }); continue;
                    // Untermenü(Sprache, erweiterte Rechtschreibkontrolle). Der Inhalt wird ausgelassen.
                    case CoreWebView2ContextMenuItemKind.Submenu: continue;
                }
                // was im Editor nichts macht, fällt weg.
                if (p.Name is "inspectElement" or "saveAs" or "reload" or "print" or "share" or "emoji" or "createQrCode" or "webCapture" or "back" or "forward" or "openLinkInNewWindow") continue;
                // das Mnemonic ist ein & vor dem Buchstaben, es kommt sonst als "Einfu&gen" hierher.
                // ein echtes & steht als &&. Erst schützen, dann den Kurzbefehl entfernen, dann zurück.
                punkte.Add(new { id = p.CommandId, text = p.Label.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&"), name = p.Name, aktiv = p.IsEnabled });
            }
            // The stored args and deferral let a later answer set SelectedCommandId and complete
            // the request.
            textMenueArgs = e; textMenueAufschub = e.GetDeferral();
            // The page receives the items with the click position as event "textMenue".
            Senden(JsonSerializer.Serialize(new { e = "textMenue", d = new { punkte, x = e.Location.X, y = e.Location.Y } }));
        };
        // Developer tools are available only when GLXPW_ENTWICKLER is exactly "1".
        wv.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("GLXPW_ENTWICKLER") == "1";
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsZoomControlEnabled = false;
        // With browser accelerator keys off, browser shortcuts such as reload do not act inside
        // the window.
        wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // kein Autofill und kein Speichern von Passwörtern durch den Browser.
        wv.Settings.IsGeneralAutofillEnabled = false;
        wv.Settings.IsPasswordAutosaveEnabled = false;

        // Die Seite kommt aus dem Programm, nicht vom Netz
        wv.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
        // Datei answers every filtered request, and Nachricht receives every message the page
        // posts.
        wv.WebResourceRequested += Datei;
        wv.WebMessageReceived += Nachricht;
        // Pages never open browser windows; the URI goes to Oeffnen, which starts only known
        // forms.
        wv.NewWindowRequested += (_, e) => { e.Handled = true; Oeffnen(e.Uri); };
        wv.NavigationStarting += (_, e) =>
        {
            // Navigation away from the embedded pages is cancelled and opened outside instead.
            if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; Oeffnen(e.Uri); }
        };
        wv.NavigationCompleted += (_, e) => { startBild?.Schritt(3); };
        wv.Navigate(Adresse + "index.html");
        // The service starts after navigation has begun, so messages it sends early wait in Senden
        // until the browser exists.
        dienst.Starten();
    }


    // Sicht
    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // For a request to ".../css/a.css" the path becomes "css/a.css" and is matched against
        // "ui/css/a.css"; an empty path means index.html.
        var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        var asm = typeof(Hauptfenster).Assembly;
        // Backslashes in resource names are turned into slashes, so both separators match.
        var eintrag = asm.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        // Unknown paths get a 404 with an empty body.
        if (eintrag == null) { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
        // The MIME type follows the extension only; anything unlisted is sent as
        // application/octet-stream.
        var typ = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8", ".svg" => "image/svg+xml", ".png" => "image/png",
            ".ico" => "image/x-icon", ".woff2" => "font/woff2", _ => "application/octet-stream"
        };
        // "no-store" makes every load fetch the resource again instead of using the browser cache.
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(asm.GetManifestResourceStream(eintrag), 200, "OK",
            $"Content-Type: {typ}\nCache-Control: no-store");
    }

    /// <summary>
    /// Messages that are not strings or not JSON objects are dropped without an answer.
    /// </summary>
    private void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        JsonObject nachricht;
        try { nachricht = JsonNode.Parse(roh)!.AsObject(); } catch { return; }

        // A missing "m" counts as an empty string and goes to the service.
        var art = (string?)nachricht["m"] ?? "";
        if (art.StartsWith("fenster."))
        {
            // The id is echoed back so the page can match the answer to its request; a missing id
            // answers as 0.
            var nummer = (long?)nachricht["id"] ?? 0;
            // "fenster." is eight characters, so "fenster.max" becomes "max"; a missing "p"
            // becomes an empty object.
            object? antwort = Fenster(art[8..], nachricht["p"] as JsonObject ?? new JsonObject());
            // Window actions always answer ok = true with the result of Fenster as d.
            Senden(JsonSerializer.Serialize(new { id = nummer, ok = true, d = antwort }));
        }
        else Task.Run(async () => { var antwort = await dienst.Aufruf(roh); Senden(antwort); });
    }

    /// <summary>Die aktuelle Seite als PDF speichern.</summary>
    public Task<bool> PdfSpeichern(string pfad)
    {
        // The result is set on the UI thread, where the browser must be used; any exception yields
        // false.
        var t = new TaskCompletionSource<bool>();
        BeginInvoke(new Action(async () =>
        {
            try
            {
                // Einstellungen: Ränder und Hintergrund.
                var s = web.CoreWebView2.Environment.CreatePrintSettings();
                // All four margins are 0.4 inch.
                s.MarginTop = s.MarginBottom = s.MarginLeft = s.MarginRight = 0.4; // Zoll
                s.ShouldPrintBackgrounds = true;
                s.ShouldPrintHeaderAndFooter = false;
                t.SetResult(await web.CoreWebView2.PrintToPdfAsync(pfad, s));
            }
            catch { t.SetResult(false); }
        }));
        return t.Task;
    }

    /// <summary>
    /// Can be called from any thread; the text is posted to the UI thread and silently dropped once
    /// the window is disposed or when BeginInvoke fails.
    /// </summary>
    public void Senden(string json)
    {
        if (IsDisposed) return;
        // The check is on the raw text, so only JSON starting exactly with {"e":"tasteNeu" is
        // caught; it is never forwarded to the page and only re-registers both hotkeys on the UI
        // thread.
        if (json.StartsWith(@"{""e"":""tasteNeu""")) { try { BeginInvoke(new Action(TasteAnmelden)); } catch { } return; }  // neue Tasten: nur neu anmelden.
        try
        {
            BeginInvoke(new Action(() =>
            {
                // ist das Fenster schon weg, fällt die Meldung weg.
                if (IsDisposed) return;
                // Before Einrichten has created the browser, CoreWebView2 is null and the message
                // is lost.
                web.CoreWebView2?.PostWebMessageAsString(json);
            }));
        }
        catch { }
    }

    /// <summary>Das offene Textmenü mit der gewählten Befehlsnummer abschließen; -1 heißt keine Wahl.</summary>
    private void TextMenueAbschliessen(int id)
    {
        // Both fields are cleared before use, so a second call finds nothing and the deferral is
        // completed only once.
        var a = textMenueArgs; var t = textMenueAufschub;
        textMenueArgs = null; textMenueAufschub = null;
        if (a == null || t == null) return;
        // With -1 no command is selected, and completing just closes the menu.
        try { if (id >= 0) a.SelectedCommandId = id; } catch { }
        try { t.Complete(); } catch { }
    }

    /// <summary>
    /// Hold the one open text menu between the request and the page's answer; null means none is
    /// open.
    /// </summary>
    CoreWebView2ContextMenuRequestedEventArgs? textMenueArgs;
    CoreWebView2Deferral? textMenueAufschub;

    /// <summary>
    /// The returned object is serialized as d by Nachricht; unknown commands do nothing and fall
    /// through to the final answer.
    /// </summary>
    private object? Fenster(string was, JsonObject p)
    {
        switch (was)
        {
            // "bereit" also tells the page whether the window runs hidden.
            case "bereit": bereit = true; startBild?.Fertig(); return new { max = WindowState == FormWindowState.Maximized, versteckt };
            case "textMenueWahl": TextMenueAbschliessen((int?)p["id"] ?? -1); break;
            case "min": WindowState = FormWindowState.Minimized; break;
            // "max" toggles between maximized and normal.
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            // Closing from the page marks the close as its own, so Schliessen may hide to the tray
            // instead.
            case "zu": eigenesSchliessen = true; Close(); break;
            case "verstecken": Verstecken(); break;
            case "hintergrund":
                // A missing "an" counts as true; in hidden mode the setting is saved but the icon
                // stays off.
                var an = (bool?)p["an"] ?? true;
                dienst.Einst.Setzen("imHintergrund", an);
                if (!versteckt) symbol.Visible = an;
                return new { an };

            case "ziehen": Systemschleife(HTCAPTION); break;
            // Edge letters map to hit-test codes, for example "l" to 10 and "ru" to 17; an unknown
            // value gives 0, which Systemschleife ignores.
            case "groesse": Systemschleife((string?)p["r"] switch { "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0 }); break;
            case "farbe":
                // ohne Akzent bleibt der bisherige.
                var akz = (string?)p["akzent"];
                // An empty or missing accent keeps the current one, while a missing background
                // resets to "#070d16".
                if (!string.IsNullOrEmpty(akz)) { farben.Akzent = Farbe(akz); dienst.Einst.Setzen("akzentFarbe", akz); }
                BackColor = Farbe((string?)p["hg"] ?? "#070d16"); farben.Hg = BackColor;
                dienst.Einst.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
                // The new background is also the browser's own, so resizing never shows a
                // different color behind the page.
                web.DefaultBackgroundColor = BackColor;
                break;
        }
        // Every command without its own answer reports only whether the window is maximized.
        return new { max = WindowState == FormWindowState.Maximized };
    }

    /// <summary>Wie ein Klick auf den Titelstreifen. Windows zieht und rastet dann ein.</summary>
    private void Systemschleife(int ht)
    {
        // While maximized only the title drag passes, since resizing a maximized window by its
        // edges is ignored.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;  // am Bildschirmrand kein Ziehpunkt
        // Capture is released from the browser control so Windows takes over the press as if it
        // hit the frame area named by ht.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, 0);
    }

    // Die Knöpfe sind Teil der Seite. Runde Ecken und der Schatten des Rahmens bleiben.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The corner attribute is set and the frame is extended one unit into the top edge (field
        // o), which keeps the frame shadow on a borderless window.
        int eck = 2;
        DwmSetWindowAttribute(Handle, 33, ref eck, 4);
        var r = new Raender { o = 1 };
        DwmExtendFrameIntoClientArea(Handle, ref r);
    }

    /// <summary>
    /// Hotkey messages with the two fixed ids go to the service and skip base handling; other
    /// hotkey ids fall through.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // das Schließen über das Systemmenü oder Alt+F4 zählt wie das × der Seite.
        if (m.Msg == 0x112 && ((int)m.WParam & 0xFFF0) == 0xF060) eigenesSchliessen = true;
        if (m.Msg == WM_HOTKEY && (int)m.WParam == TastenId) { dienst.AutoEingabeTaste(); return; }
        if (m.Msg == WM_HOTKEY && (int)m.WParam == SchnellId) { dienst.SchnellsucheTaste(); return; }
        // WM_NCCALCSIZE: kein Windows-Rahmen; maximiert ragt das Fenster nicht über den Bildschirmrand hinaus.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != 0)
        {
            // When maximized, the proposed rectangle is pulled in on each edge: left and right by
            // the sum of two GetSystemMetrics values, top and bottom by another sum.
            if (IsZoomed(Handle))
            {
                var gr = Marshal.PtrToStructure<Rechteck>(m.LParam);
                int rand = GetSystemMetrics(32) + GetSystemMetrics(92);
                int hoehe = GetSystemMetrics(33) + GetSystemMetrics(92);
                gr.l += rand; gr.r -= rand; gr.o += hoehe; gr.u -= hoehe;
                Marshal.StructureToPtr(gr, m.LParam, false);
            }
            // Answering 0 without base handling makes the whole window client area, so Windows
            // draws no border or title.
            m.Result = 0; return;
        }
        base.WndProc(ref m);
        // After base has handled WM_SIZE, the page learns the new maximize state, but only once it
        // is ready.
        if (m.Msg == WM_SIZE && bereit)
            Senden(JsonSerializer.Serialize(new { e = "fenster", d = new { max = WindowState == FormWindowState.Maximized } }));
    }

    /// <summary>Das Fenster groß, nach vorne und einmal darüber holen.</summary>
    public void Nachvorn()
    {
        // In hidden mode the window is never shown, even when a second start signals.
        if (versteckt) return;
        Show();
        WindowState = FormWindowState.Maximized;
        ShowWindow(Handle, 3);
        // Setting and clearing TopMost lifts the window above others without leaving it pinned on
        // top.
        TopMost = true; TopMost = false;
        SetForegroundWindow(Handle); Activate(); BringToFront();
        WebZeigen();
    }

    /// <summary>
    /// Das WebView2 sichtbar machen, auf die volle Fläche legen und neu zeichnen lassen.
    /// </summary>
    private void WebZeigen()
    {
        // A minimized window is skipped, so the browser is not resized to a minimized client area.
        if (web.IsDisposed || WindowState == FormWindowState.Minimized) return;
        if (!web.Visible) web.Visible = true;
        // Bounds are set only when they differ, to avoid extra resize work on every call.
        if (web.Bounds != ClientRectangle) web.Bounds = ClientRectangle;
        web.Invalidate();
    }

    // die Taste

    private const int TastenId = 18256;  // fester Slot
    private const int SchnellId = 18257;  // fester Slot
    private void TasteAnmelden()
    {
        // Hotkeys need the window handle as target, and hidden mode registers none.
        if (versteckt || !IsHandleCreated) return;
        Eine(TastenId, dienst.Einst.Text("autotypeTaste", "Strg+Alt+A"), dienst.Einst.Schalter("autotypeAn", true));
        Eine(SchnellId, dienst.Einst.Text("schnellTaste", "Strg+Alt+Leertaste"), dienst.Einst.Schalter("schnellAn", true));
    }

    private void Eine(int id, string text, bool an)
    {
        // Unregistering first frees the old key when it changes or is switched off; empty text or
        // off stops after that.
        UnregisterHotKey(Handle, id);
        if (text == "" || !an) return;
        var (mod, vk) = TasteLesen(text);
        // vk 0 means no key part was recognized, for example for "Strg+Alt" alone.
        if (vk == 0) return;
        // A key held by another program is reported only once the page is ready, in the chosen
        // language.
        if (!RegisterHotKey(Handle, id, mod, (uint)vk) && bereit)
            dienst.Ereignis("hinweis", new { text = dienst.Einst.Text("sprache", "de") == "en"
                ? "The shortcut " + text + " is already used by another program. Please choose another one in Settings."
                : "Das Tastenkürzel " + text + " benutzt schon ein anderes Programm. Bitte in den Einstellungen ein anderes wählen.", warnung = true });
    }

    /// <summary>
    /// Example: "Strg+Alt+A" splits into "strg", "alt", "a", giving mod 0x4000|0x2|0x1 = 0x4003 and
    /// vk Keys.A. Unknown words are ignored, the last key part wins, and names like "F5" come
    /// through Enum.TryParse.
    /// </summary>
    public static (uint mod, Keys vk) TasteLesen(string text)
    {
        uint mod = 0x4000;
        Keys vk = 0;
        foreach (var t in text.Split('+').Select(x => x.Trim().ToLowerInvariant()))
            switch (t)
            {
                case "strg" or "ctrl": mod |= 0x0002; break;
                case "alt": mod |= 0x0001; break;
                case "umschalt" or "shift": mod |= 0x0004; break;
                case "win": mod |= 0x0008; break;
                case "space" or "leertaste": vk = Keys.Space; break;
                default:
                    // A single letter or digit maps by its upper-case character code, so "1"
                    // becomes Keys.D1.
                    if (t.Length == 1 && char.IsLetterOrDigit(t[0])) vk = (Keys)char.ToUpperInvariant(t[0]);
                    else if (Enum.TryParse<Keys>(t, true, out var k)) vk = k; break;
            }
        return (mod, vk);
    }

    /// <summary>Das zuletzt vorne stehende fremde Fenster merken, damit das Tippen dorthin geht.</summary>
    private WinEventProc? vordergrundProc;
    /// <summary>
    /// 0 means no hook is installed; the check in VordergrundBeobachten prevents a second one.
    /// </summary>
    private nint vordergrundHook;
    private delegate void WinEventProc(nint hook, uint ereignis, nint h, int obj, int kind, uint thread, uint zeit);
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);

    private void VordergrundBeobachten()
    {
        // The delegate is kept in a field so it stays alive while the native hook still calls it.
        if (versteckt || vordergrundHook != 0) return;
        vordergrundProc = (_, _, h, _, _, _, _) =>
        {
            // The own window, windows of this process, and windows with an unknown process or an
            // empty title are never recorded.
            if (h == 0 || h == Handle) return;
            var pid = Tippen.Prozess(h).pid;
            if (pid == Environment.ProcessId || pid == 0) return;
            // Fenster ohne Titel zählen nicht.
            if (Tippen.Titel(h) == "") return;
            dienst.LetztesFremdes = h;
        };
        // The process and thread ids of 0 subscribe to events from all processes; the handle is
        // unhooked in Aufraeumen.
        vordergrundHook = SetWinEventHook(3, 3, 0, vordergrundProc, 0, 0, 0);
    }
    /// <summary>
    /// Read on each use, so a language change applies at once to menus, dialogs and notes.
    /// </summary>
    private bool Englisch => dienst.Einst.Text("sprache", "de") == "en";

    /// <summary>
    /// Runs the action directly on the UI thread or posts it from others; after disposal it is
    /// dropped, and exceptions are swallowed.
    /// </summary>
    public void Ui(Action a) { if (!IsDisposed) try { if (InvokeRequired) BeginInvoke(a); else a(); } catch { } }
    /// <summary>Das Fensterhandle, solange es eins gibt.</summary>
    IntPtr IHost.Fenster => IsHandleCreated ? Handle : IntPtr.Zero;
    public Farben Farben => farben;
    /// <summary>
    /// Visible and not minimized, with no check of the foreground window.
    /// </summary>
    public bool Sichtbar => Visible && WindowState != FormWindowState.Minimized;
    public bool Vorne
    {
        get
        {
            // True only when the window is visible, not minimized and really the foreground
            // window; always false in hidden mode or before the handle exists.
            if (versteckt || !IsHandleCreated) return false;
            var h = Handle;
            return IsWindowVisible(h) && !IsIconic(h) && GetForegroundWindow() == h;
        }
    }

    /// <summary>Die Zeit nur mitschreiben, wenn das Fenster wirklich vorne steht.</summary>
    protected override void OnActivated(EventArgs e)
    {
        // Activated can fire without the window being in front, so the UTC time and the "aktiv"
        // event follow only a real activation.
        base.OnActivated(e);
        if (!Vorne) return;
        ZuletztAktiviert = DateTime.UtcNow;
        try { dienst?.Ereignis("aktiv", new { }); } catch { }
    }
    /// <summary>
    /// The position is saved before hiding, so the next start restores it.
    /// </summary>
    public void Verstecken() => Ui(() =>
    {
        if (Visible) { LageMerken(); Hide(); }
    });
    /// <summary>
    /// Steht das Fenster vorne, zeigt die Seite den Hinweis, sonst eine Sprechblase am Symbol.
    /// </summary>
    public void Hinweis(string text, bool warnung = false)
    {
        // Shown in the page only when the window is visible and in front; otherwise it becomes a
        // five-second balloon at the tray icon.
        if (versteckt) return;
        Ui(() =>
        {
            if (Sichtbar && GetForegroundWindow() == Handle)
                dienst.Ereignis("hinweis", new { text, warnung });
            else
                symbol.ShowBalloonTip(5000, "LANVEDOR Passwortmanager", text, warnung ? ToolTipIcon.Warning : ToolTipIcon.Info);
        });
    }

    /// <summary>Die Dialoge laufen im Fenster-Thread und gehören zum Fenster.</summary>
    public Task<string?> SpeichernUnter(string name, string filter)
    {
        // The task completes on the UI thread with the chosen file name, or null when cancelled;
        // "All files" is appended to the given filter.
        var s = new TaskCompletionSource<string?>();
        Ui(() =>
        {
            using var d = new SaveFileDialog { FileName = name, Filter = filter + "|" + (Englisch ? "All files" : "Alle Dateien") + "|*.*", OverwritePrompt = true, InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            s.TrySetResult(d.ShowDialog(this) == DialogResult.OK ? d.FileName : null);
        });
        return s.Task;
    }

    public Task<string?> DateiWaehlen(string filter)
    {
        var s = new TaskCompletionSource<string?>();
        Ui(() =>
        {
            // Starts in the Downloads folder under the user profile.
            using var d = new OpenFileDialog { Filter = filter, Multiselect = false, InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
            s.TrySetResult(d.ShowDialog(this) == DialogResult.OK ? d.FileName : null);
        });
        return s.Task;
    }

    public Task<string?> OrdnerWaehlen(string titel)
    {
        var s = new TaskCompletionSource<string?>();
        Ui(() =>
        {
            using var d = new FolderBrowserDialog { Description = titel, UseDescriptionForTitle = true };
            s.TrySetResult(d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null);
        });
        return s.Task;
    }

    /// <summary>Eine Datei mit ihrem eigenen Programm öffnen, oder die Einstellungsfenster.</summary>
    public void Oeffnen(string ziel)
    {
        // Blank targets do nothing, and start errors are swallowed.
        if (string.IsNullOrWhiteSpace(ziel)) return;
        try
        {
            // die Systemsteuerung geht über control.exe
            if (ziel.StartsWith("control.exe "))
            { Process.Start(new ProcessStartInfo("control.exe", ziel[12..]) { UseShellExecute = true }); return; }
            // nur bekannte Formen, sonst ließe sich über einen Text ein beliebiges Programm starten
            if (!(ziel.StartsWith("https://") || ziel.StartsWith("http://") || ziel.StartsWith("ms-settings:") || ziel.StartsWith(@"\\") ||
                  (Path.IsPathRooted(ziel) && (File.Exists(ziel) || Directory.Exists(ziel))))) return;
            // Reached only for http(s), "ms-settings:", UNC paths, or existing rooted files and
            // folders; these are passed to the shell.
            Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true });
        }
        catch { }
    }

    // das Symbol im Infobereich, von wo das Programm im Hintergrund arbeitet

    // Das Menü am Symbol übernimmt die Farben der Seite.
    private void Infobereich()
    {
        // The tray icon is set up once here.
        symbol.Icon = ProgrammSymbol.Laden() ?? SystemIcons.Application;
        symbol.Text = "LANVEDOR Passwortmanager";
        var menue = Menue.Neu(menueFarben);
        // The items are rebuilt at each opening, so language, lock state and colors are current.
        menue.Opening += (_, _) =>
        {
            var en = Englisch;
            menueFarben.Hg = farben.Hg; menueFarben.Akzent = farben.Akzent;
            menue.Items.Clear();
            menue.Items.Add(Menue.Eintrag(en ? "Open LANVEDOR Passwortmanager" : "LANVEDOR Passwortmanager öffnen", (_, _) => Nachvorn(), true));
            if (dienst.Tresor.Offen) menue.Items.Add(Menue.Eintrag(en ? "Lock vault" : "Tresor sperren", (_, _) => dienst.Sperren(), false));
            menue.Items.Add(Menue.Eintrag(en ? "Connect network drives" : "Netzlaufwerke verbinden", async (_, _) =>
            {
                // Without a valid license no drive is connected and a warning is shown.
                if (!dienst.Lizenz.Darf()) { Hinweis(en ? "Trial expired: please enter a LANVEDOR token." : "Probezeit abgelaufen: bitte LANVEDOR-Token eintragen.", true); return; }
                // The result is connected and total drives; for 2 of 3 the note reads "2 von 3
                // Laufwerken verbunden" and is a warning because 2 < 3.
                var (gut, von) = await dienst.Laufwerke.Pruefen(null, true);
                Hinweis(von == 0 ? (en ? "No network drives set up yet." : "Noch keine Netzlaufwerke eingerichtet.")
                    : (en ? $"{gut} of {von} drives connected." : $"{gut} von {von} Laufwerken verbunden."), gut < von);
                dienst.Ereignis("laufwerke", new { liste = dienst.Laufwerke.Uebersicht(), gut, gesamt = von });
            }, false));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(en ? "Stop running in background" : "Hintergrund beenden", (_, _) => HintergrundAus(), false));
            menue.Items.Add(Menue.Eintrag(en ? "Quit LANVEDOR Passwortmanager completely" : "LANVEDOR Passwortmanager ganz beenden", (_, _) => Beenden(), false));
        };
        menue.Items.Add(new ToolStripMenuItem("LANVEDOR Passwortmanager")); // ein Eintrag vorab, damit das Menü beim ersten Mal aufgeht
        symbol.ContextMenuStrip = menue;
        // Ein Linksklick holt vor und ein zweiter wieder weg.
        symbol.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A left click hides a window that is visible, not minimized and in front, and
            // otherwise brings it forward.
            if (Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow() == Handle) Hide();
            else Nachvorn();
        };
        // The icon shows on a tray start or while "imHintergrund" is on, which is the default.
        symbol.Visible = imTrayStart || dienst.Einst.Schalter("imHintergrund", true);
    }

    /// <summary>
    /// Turns background mode off, shows the window and tells the page about the change.
    /// </summary>
    private void HintergrundAus()
    {
        dienst.Einst.Setzen("imHintergrund", false);
        symbol.Visible = false;
        Nachvorn();
        dienst.Ereignis("hintergrund", new { an = false });
    }

    /// <summary>
    /// Hides to the tray only for a user close that the page or the system close command marked,
    /// when background mode is on and the program is not quitting; any other reason, for example
    /// logoff, really closes.
    /// </summary>
    private void Schliessen(object? s, FormClosingEventArgs e)
    {
        // The flag is consumed here, so each marked close counts once.
        var wollDochSchliessen = eigenesSchliessen; eigenesSchliessen = false;
        // Windows beendet Programme auch beim Abmelden. Dann muss das wirklich Schließen gelten, nicht im Hintergrund landen.
        if (!wirklichBeenden && !versteckt && wollDochSchliessen && e.CloseReason == CloseReason.UserClosing && dienst.Einst.Schalter("imHintergrund", true))
        {
            e.Cancel = true; LageMerken(); Hide();
            if (dienst.Einst.Schalter("sperrenBeimSchliessen", false)) dienst.Sperren();
            // The tray balloon appears once per run and, through "trayGezeigt", only once ever.
            if (!symbolHinweis && !dienst.Einst.Schalter("trayGezeigt", false))  // nur einmal.
            {
                symbolHinweis = true; dienst.Einst.Setzen("trayGezeigt", true);
                symbol.ShowBalloonTip(5000, "LANVEDOR Passwortmanager", Englisch ? "LANVEDOR Passwortmanager keeps your network drives connected from here. Right-click the icon to quit." : "LANVEDOR Passwortmanager hält von hier aus deine Netzlaufwerke verbunden. Rechtsklick auf das Symbol zum Beenden.", ToolTipIcon.Info);
            }
            return;
        }
        // Reached for every real close; the window then closes with all resources released.
        Aufraeumen();
    }

    /// <summary>
    /// wirklichBeenden makes Schliessen skip the tray path.
    /// </summary>
    public void Beenden() { wirklichBeenden = true; symbol.Visible = false; Close(); }

    private void LageMerken()
    {
        try
        {
            // Hidden or minimized windows do not save their position.
            if (versteckt || WindowState == FormWindowState.Minimized) return;
            // When maximized, RestoreBounds gives the normal size; keys x, y, b, h match what Lage
            // reads.
            var gr = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dienst.Einst.Setzen("fenster", JsonSerializer.SerializeToNode(new { x = gr.X, y = gr.Y, b = gr.Width, h = gr.Height }));
        }
        catch { }
    }

    /// <summary>
    /// Hotkeys and the hook are released before the position is saved, the vault locked and the
    /// service disposed.
    /// </summary>
    private void Aufraeumen()
    {
        symbol.Visible = false; symbol.Dispose();
        if (IsHandleCreated) { UnregisterHotKey(Handle, TastenId); UnregisterHotKey(Handle, SchnellId); }
        if (vordergrundHook != 0) UnhookWinEvent(vordergrundHook);
        if (Visible) LageMerken();
        dienst.Tresor.Sperren();
        dienst.Dispose();
    }

    /// <summary>
    /// Left, right, top, bottom widths, in the order DwmExtendFrameIntoClientArea expects.
    /// </summary>
    private struct Raender
    {
        public int l;
        public int r;
        public int o;
        public int u;
    }

    /// <summary>
    /// The field order left, top, right, bottom matches the Win32 RECT layout read from LParam.
    /// </summary>
    private struct Rechteck
    {
        public int l;
        public int o;
        public int r;
        public int u;
    }
}
