using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlroVan.Kern;

/// <summary>
/// Anhänge. Ein Anhang ist eine beliebige Datei, die verschlüsselt als eigene Datei im Ordner
/// anhaenge liegt. Der Eintrag hält nur die Nummer des Anhangs, nicht den Inhalt.
/// </summary>
public sealed class Anhaenge
{
    private readonly string ordner;
    // 25 MiB je Anhang.
    public const long MaxBytes = 25L * 1024 * 1024;

    public Anhaenge(string daten) { ordner = Path.Combine(daten, "anhaenge"); }

    // Nur Buchstaben, Ziffern, '-' und '_' aus der Nummer, damit der Pfad im Ordner bleibt.
    private string Datei(string aid) => Path.Combine(ordner, new string(aid.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()) + ".glxa");

    /// Legt den Inhalt als Datei ab und gibt die Nummer zurück, die an das Geheimnis gehängt wird.
    public string Speichern(byte[] schluessel, byte[] inhalt)
    {
        if (inhalt.Length > MaxBytes) throw new InvalidOperationException("anhang_gross");
        Directory.CreateDirectory(ordner);
        var aid = Krypto.NeueId();
        // Laden must pass the same context string with the same aid.
        File.WriteAllText(Datei(aid), Krypto.Verschluesseln(schluessel, inhalt, "lanvedor-anhang:" + aid));
        return aid;
    }

    public byte[] Laden(byte[] schluessel, string aid)
    {
        var datei = Datei(aid);
        if (!File.Exists(datei)) throw new InvalidOperationException("nicht_gefunden");
        return Krypto.Entschluesseln(schluessel, File.ReadAllText(datei), "lanvedor-anhang:" + aid);
    }

    /// <summary>
    /// A missing file or a failed delete is ignored.
    /// </summary>
    public void Loeschen(string aid) { try { File.Delete(Datei(aid)); } catch { } }

    /// Räumt die Anhänge weg, auf die keiner der Einträge mehr zeigt. Dateien, die jünger als
    /// ein Tag sind, bleiben liegen.
    public int Aufraeumen(IEnumerable<string> benutzt)
    {
        if (!Directory.Exists(ordner)) return 0;
        // Ids go through the same filter as Datei and compare case-insensitively, so they match
        // file names on disk.
        var behalten = new HashSet<string>(benutzt.Select(a => Path.GetFileName(Datei(a))), StringComparer.OrdinalIgnoreCase);
        int weg = 0;
        foreach (var datei in Directory.GetFiles(ordner, "*.glxa"))
            if (!behalten.Contains(Path.GetFileName(datei)) && File.GetLastWriteTimeUtc(datei) < DateTime.UtcNow.AddDays(-1))
                try { File.Delete(datei); weg++; } catch { }
        return weg;
    }

    /// Überschreibt den Klartext im Speicher mit Nullen.
    public static void Wegwischen(byte[] b) => CryptographicOperations.ZeroMemory(b);
}
