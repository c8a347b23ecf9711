namespace AlroVan;

/// <summary>Der dünne Rand zwischen der Nachrichten-Behandlung (<see cref="Dienst"/>) und der konkreten
/// Oberfläche. Der Webview2-Host (<see cref="Hauptfenster"/>) und das Native Messaging übergeben je eine
/// Implementierung; alles dazwischen – Geschäftslogik, Fenster- und Schreibtechnik, Einstellungen,
/// Dateigespräche – lebt einmal und gilt für beide. Bewusst schmaler Vertrag: nur was die Nachrichten-
/// Behandlung tatsächlich braucht.</summary>
interface IHost {
    /// <summary>Herumgereichte JSON-Meldung anzeigen (Webview2: PostWebMessageAsJson; Native Messaging:
    /// als eine Nachricht am stdout).</summary>
    void Senden(string json);
    /// <summary>Von Hintergrundarbeit auf die UI-Ebene wechseln (Begleiter-Arbeiter auf einem Thread).
    /// Nach Ablauf keine Aufrufe mehr – Aktionen können bei der Beendigung noch warten.</summary>
    void Ui(Action a);
    /// <summary>Handle des Hauptfensters. IntPtr.Zero ist erlaubt, solange es kein sichtbares Fenster
    /// gibt (Native-Messaging-Modus) – Fenster-Helfer behandeln Zero als No-Op.</summary>
    IntPtr Fenster { get; }
    /// <summary>Farbpalette, auf die Dialoge zeichnen (Light/Dark/Auto aufgelöst).</summary>
    Farben Farben { get; }
    /// <summary>Ist die Oberfläche sichtbar?</summary>
    bool Sichtbar { get; }
    /// <summary>Ist das Fenster der Vordergrund? (Zwischenablage vorbelegen darf nur dann lesen.)</summary>
    bool Vorne { get; }
    /// <summary>Zeitstempel der zuletzt empfangenen, auf das Vorderfenster bezogenen Aktivierung
    /// (Debounce gegen doppelte und durch unser eigenes SetForegroundWindow ausgelöste).</summary>
    DateTime ZuletztAktiviert { get; }
    /// <summary>
    /// Bringing the window to the front can itself trigger an activation, which ZuletztAktiviert
    /// exists to debounce.
    /// </summary>
    void Nachvorn();
    void Verstecken();
    void Hinweis(string text, bool warnung = false);
    /// <summary>
    /// The file and folder dialogs may complete with null, so callers must handle that case before
    /// using the path.
    /// </summary>
    Task<string?> SpeichernUnter(string name, string filter);
    Task<string?> DateiWaehlen(string filter);
    Task<string?> OrdnerWaehlen(string titel);
    void Oeffnen(string ziel);
    /// <summary>App schließen (COM frei, Fenster weg).</summary>
    void Beenden();
    /// <summary>
    /// The result reports whether the PDF was written, and callers should check it rather than
    /// assume success.
    /// </summary>
    Task<bool> PdfSpeichern(string pfad);
}
