/*
 * Watches focus changes system-wide through UI Automation and reports enabled password fields in
 * other programs, after filtering out repeats and excluded process names. Each report is a Fund
 * carrying the field, the foreground window with its title, the process name, the field's screen
 * rectangle and some nearby text. Ausfuellen is used separately with such a field: it raises the
 * window, fills the username field and then types the password.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace AlroVan;

/// <summary>
/// Meldet über UI Automation, wenn ein Passwortfeld in einem anderen Programm den
/// Fokus bekommt, und füllt Benutzername und Passwort dort aus.
/// </summary>
internal sealed class Erkennung : IDisposable
{
    /// <summary>
    /// These delegates are called again on every focus event, so changes to the on/off state or to
    /// the exclusions apply without re-registering.
    /// </summary>
    private readonly Func<bool> an;
    private readonly Func<string[]> ausnahmen;
    private readonly Action<Fund> gefunden;
    /// <summary>
    /// The delegate is kept so Dispose can remove the same handler instance.
    /// </summary>
    private AutomationFocusChangedEventHandler? handler;
    /// <summary>
    /// The runtime id and time of the last reported field; together they suppress repeated reports
    /// of one field.
    /// </summary>
    private int[]? letzteId;
    private DateTime letzteZeit;

    /// <summary>Ein gefundenes Passwortfeld.</summary>
    public sealed record Fund(AutomationElement Feld, IntPtr Fenster, string Titel,
        string Prozess, Rectangle Rahmen, string Text);

    /// <summary>
    /// Lowercase process-name fragments, matching the lowercase substring test Fokus applies to
    /// exclusion entries.
    /// </summary>
    public static readonly string[] Standard = ["firefox", "librewolf", "waterfox", "floorp", "lanvedor browser", "glxbrowser", "keepass", "keepassxc", "bitwarden", "1password"];

    public Erkennung(Func<bool> an, Func<string[]> ausnahmen, Action<Fund> gefunden)
    {
        this.an = an;
        this.ausnahmen = ausnahmen;
        this.gefunden = gefunden;
    }

    public void Starten()
    {
        // The handler is added on a background MTA thread that ends right after registering.
        // Starten returns at once, and registration errors are swallowed.
        var thread = new Thread(() =>
        {
            try
            {
                handler = Fokus;
                Automation.AddAutomationFocusChangedEventHandler(handler);
            }
            catch { }
        })
        { IsBackground = true, Name = "LANVEDOR Erkennung" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    private void Fokus(object s, AutomationFocusChangedEventArgs e)
    {
        if (!an() || s is not AutomationElement element) return;
        try
        {
            var info = element.Current;
            // The process check skips password boxes in this program itself.
            if (!info.IsPassword || !info.IsEnabled || info.ProcessId == Environment.ProcessId) return;
            var id = element.GetRuntimeId();
            // A field refocused 5 s after its last report is ignored, but the same field after 25
            // s is reported again. The timestamp resets only when a report goes out.
            if (letzteId != null && id.SequenceEqual(letzteId) && DateTime.UtcNow - letzteZeit < TimeSpan.FromSeconds(20))
                return;
            letzteId = id;
            letzteZeit = DateTime.UtcNow;
            var fenster = Tippen.GetForegroundWindow();
            var (pid, name) = Tippen.Prozess(fenster);
            // If the foreground window belongs to another process, the name comes from the field's
            // own process. If that lookup fails, the foreground name is kept.
            if (pid != info.ProcessId)
            {
                try { name = System.Diagnostics.Process.GetProcessById(info.ProcessId).ProcessName; } catch { }
            }
            var kleiner = name.ToLowerInvariant();
            // Empty entries are skipped because every string contains "", so one would suppress
            // all reports.
            if (ausnahmen().Any(a => a != "" && kleiner.Contains(a))) return;

            var r = info.BoundingRectangle;
            // Empty or infinite bounds become Rectangle.Empty. Otherwise the coordinates are
            // truncated to int.
            var rahmen = r.IsEmpty || double.IsInfinity(r.Width) ? Rectangle.Empty
                : new Rectangle((int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
            var fenstertext = "";
            try
            {
                // The names of up to 12 Text elements in the field's top-level window, joined by
                // spaces. On failure this stays "".
                var inhalt = Oberstes(element)?.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
                if (inhalt is not null) fenstertext = string.Join(" ", inhalt.Cast<AutomationElement>().Take(12).Select(x => x.Current.Name));
            }
            catch { }
            // The callback runs synchronously on the thread that delivered the focus event.
            gefunden(new Fund(element, fenster, Tippen.Titel(fenster), name, rahmen, fenstertext));
        }
        catch { }
    }

    public void Dispose()
    {
        try { if (handler != null) Automation.RemoveAutomationFocusChangedEventHandler(handler); } catch { }
    }

    /// <summary>Das oberste Element eines Baums — die ganze Oberfläche des Programms.</summary>
    private static AutomationElement? Oberstes(AutomationElement el)
    {
        var baum = TreeWalker.ControlViewWalker;
        var wurzel = AutomationElement.RootElement;
        AutomationElement? aktuell = el, vorher = null;
        // The walk stops below the desktop root and returns the last element before it. It returns
        // null when el is the root itself, and stops after 40 steps.
        for (int i = 0; i < 40 && aktuell != null && !Automation.Compare(aktuell, wurzel); i++)
        { vorher = aktuell; aktuell = baum.GetParent(aktuell); }
        return vorher;
    }

    public static void Ausfuellen(AutomationElement pw, IntPtr fenster, string benutzer, string passwort)
    {
        Tippen.NachVorn(fenster);
        try
        {
            if (benutzer != "")
            {
                AutomationElement? nutzer = null;
                var felder = Oberstes(pw)?.FindAll(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.IsEnabledProperty, true)));
                // The loop stops at the password field, so nutzer is the last visible non-password
                // edit field found before it.
                if (felder != null)
                    foreach (AutomationElement f in felder)
                    {
                        if (Automation.Compare(f, pw)) break;
                        try { if (!f.Current.IsPassword && !f.Current.IsOffscreen) nutzer = f; } catch { }
                    }
                if (nutzer != null)
                {
                    var gesetzt = false;
                    try
                    {
                        // SetValue is preferred. A missing or read-only ValuePattern falls back to
                        // focusing the field and typing.
                        if (nutzer.TryGetCurrentPattern(ValuePattern.Pattern, out var o)
                            && o is ValuePattern vp && !vp.Current.IsReadOnly) { vp.SetValue(benutzer); gesetzt = true; }
                    }
                    catch { }
                    if (!gesetzt)
                    {
                        nutzer.SetFocus();
                        Thread.Sleep(60);
                        Tippen.TastenFrei();
                        Tippen.Sonder("LEEREN");
                        Tippen.Text(benutzer);
                    }
                }
            }
            pw.SetFocus();
        }
        // The password is typed only once the password field has taken focus.
        catch { return; }
        // The password is typed even when no username field was found.
        Thread.Sleep(80);
        Tippen.TastenFrei();
        Tippen.Sonder("LEEREN");
        Tippen.Text(passwort);
    }
}
