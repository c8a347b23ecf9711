using System.Windows.Forms;

namespace AlroVan;

/// <summary>
/// Der Start. Nur eine Kopie je Benutzer: eine zweite weckt die erste und endet.
/// --laufwerke verbindet nur die Netzlaufwerke und gibt den Code zurück.
/// </summary>
internal static class Programm
{
    [STAThread]
    private static int Main(string[] args)
    {
        var daten = Environment.GetEnvironmentVariable("GLXPW_DATEN") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LANVEDOR Passwortmanager");
        int lw = Array.IndexOf(args, "--laufwerke");
        if (lw >= 0)
            return Dienst.Kommandozeile(daten, lw + 1 < args.Length && !args[lw + 1].StartsWith("--") ? args[lw + 1] : null);

        using var wecker = new EventWaitHandle(false, EventResetMode.AutoReset, "LANVEDOR-Passwortmanager-" + Environment.UserName, out var neu);
        // Eine laufende Kopie holt ihr Fenster nach vorne.
        if (!neu) { wecker.Set(); return 0; }
        ApplicationConfiguration.Initialize();
        Application.Run(new Hauptfenster(daten, wecker, args.Contains("--versteckt"), args.Contains("--tray")));
        return 0;
    }
}
