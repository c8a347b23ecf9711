using System.Text.Json.Nodes;
using AlroVan.Kern;

namespace AlroVan;

/// <summary>
/// Wacht über die Windows-Anmeldeinformationen: meldet, was seit dem letzten Lauf neu oder neu
/// geschrieben ist. Der Stand liegt in wache.json im Datenordner; der erste Lauf merkt ihn nur.
/// </summary>
internal sealed class WindowsWache
{
    private readonly JsonDatei datei;

    public WindowsWache(string daten) { datei = new JsonDatei(Path.Combine(daten, "wache.json")); }

    public List<Anmeldeinfo.Eintrag> Neue()
    {
        var stand = datei.Lesen();
        bool erster = stand["bekannt"] is not JsonObject;
        var bekannt = stand["bekannt"] as JsonObject ?? new JsonObject();
        var jetzt = new JsonObject();
        var neu = new List<Anmeldeinfo.Eintrag>();
        foreach (var a in Anmeldeinfo.Liste())
        {
            var schluessel = (int)a.Typ + "|" + a.Ziel;
            var zeit = a.Geschrieben.ToFileTimeUtc();
            jetzt[schluessel] = zeit;
            if (!erster && (bekannt[schluessel] is not JsonValue v || !v.TryGetValue<long>(out var alt) || alt != zeit)) neu.Add(a);
        }
        datei.Setzen("bekannt", jetzt);
        return neu;
    }
}
