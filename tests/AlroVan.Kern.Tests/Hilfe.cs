/*
 * Provides a fresh empty folder per call, and a scripted drive system for the drive tests. The
 * drive system keeps connections in a dictionary, records every call as text and returns queued
 * result codes.
 */
namespace AlroVan.Kern.Tests;

/// Ein leerer Datenordner unter dem Temp-Ordner je Test.
static class Hilfe
{
    public static string Ordner()
    {
        var o = Path.Combine(Path.GetTempPath(), "alrovan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(o);
        return o;
    }
}

/// Steht im Test fuer Windows: merkt sich die verbundenen Laufwerke und antwortet mit festgelegten Codes.
sealed class TestLaufwerke : ILaufwerkSystem
{
    /// <summary>
    /// Keys are drive letters such as "Z:", or the share path itself for a connection without a
    /// letter. Case is ignored, so "z:" and "Z:" reach the same entry.
    /// </summary>
    public readonly Dictionary<string, string> Verbindungen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each Verbinden call takes the next code from this queue, in queue order. Once the queue is
    /// empty, every call succeeds with 0.
    /// </summary>
    public readonly Queue<int> Codes = new();
    public readonly List<string> Aufrufe = new();
    public bool Antwortet = true;

    public string Verbunden(string buchstabe) => Verbindungen.GetValueOrDefault(buchstabe)!;
    public bool Erreichbar(string pfad, int ms) => Antwortet;
    public int Verbinden(string buchstabe, string pfad, string benutzer, string passwort, bool dauerhaft)
    {
        Aufrufe.Add($"verbinden {buchstabe} {pfad} {benutzer}");
        var code = Codes.Count > 0 ? Codes.Dequeue() : 0;
        // Only code 0 records the connection. A null letter stores the connection under its own
        // path.
        if (code == 0) Verbindungen[buchstabe ?? pfad] = pfad;
        return code;
    }
    public int Trennen(string name, bool erzwingen)
    {
        Aufrufe.Add("trennen " + name);
        Verbindungen.Remove(name);
        return 0;
    }
    public bool AnmeldungSchreiben(string ziel, string benutzer, string passwort)
    {
        Aufrufe.Add($"anmeldung {ziel} {benutzer}");
        return true;
    }
    public List<(string Buchstabe, string Pfad)> AlleVerbundenen() =>
        Verbindungen.Select(v => (v.Key.StartsWith(@"\\") ? "" : v.Key, v.Value)).ToList();
}
