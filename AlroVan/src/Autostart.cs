using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlroVan;

/// <summary>
/// Der Passwortmanager startet mit Windows — still, also nur hinter dem Tray-Symbol —,
/// sofern man es will. Gestartet wird aus „HKCU\…\Run“. Der alte Passwortgeber-Eintrag
/// wird dabei mit weggeräumt.
/// </summary>
internal static class Autostart
{
    private const string Pfad = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Setzen(bool an)
    {
        try
        {
            // The old AlroVan value is always removed first, so at most one startup entry
            // remains.
            using var lauf = Registry.CurrentUser.CreateSubKey(Pfad)!;
            lauf.DeleteValue("AlroVan", false);
            // The path is quoted to survive spaces, and --tray starts the program hidden behind
            // the tray icon.
            if (an) lauf.SetValue("LANVEDOR Passwortmanager", $"\"{Application.ExecutablePath}\" --tray");
            else lauf.DeleteValue("LANVEDOR Passwortmanager", false);
        }
        catch { }
    }

    /// <summary>Ein Eintrag, der auf die alte AlroVan-Datei zeigte, wird auf den neuen Pfad umgezogen.</summary>
    public static void Umziehen()
    {
        try
        {
            using var lauf = Registry.CurrentUser.OpenSubKey(Pfad, true);
            // The entry is rewritten only when the old value exists; otherwise autostart stays as
            // it was.
            if (lauf?.GetValue("AlroVan") is not string) return;
            lauf.DeleteValue("AlroVan", false);
            Setzen(true);
        }
        catch { }
    }

    public static bool An
    {
        get
        {
            try
            {
                using var lauf = Registry.CurrentUser.OpenSubKey(Pfad);
                // On only if the entry names this executable; a foreign path or any registry error
                // reads as off.
                return lauf?.GetValue("LANVEDOR Passwortmanager") is string s && s.Contains(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
