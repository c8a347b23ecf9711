// JSON-Dateien.
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>Eine JSON-Datei mit Sperre gegen gleichzeitige Schreiber.</summary>
public sealed class JsonDatei
{
    /// <summary>
    /// Entries map to the file's top-level keys only. Lesen hands out the cached object itself, so
    /// changes callers make to it reach the next Schreiben.
    /// </summary>
    private readonly string datei;
    private JsonObject? cache;
    private readonly object sperre = new();

    public JsonDatei(string datei) => this.datei = datei;
    public string Pfad => datei;

    public JsonObject Lesen()
    {
        lock (sperre)
        {
            // After the first read the file is never read again. Changes made to it from outside
            // go unnoticed.
            if (cache is not null) return cache;
            try
            {
                cache = File.Exists(datei)
                    ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
            }
            // A file that can't be read just now (locked, no access) throws to the caller and
            // nothing is cached, so no empty object can replace it later.
            catch (Exception e) when (e is not IOException and not UnauthorizedAccessException)
            {
                // Kaputte Datei zur Seite legen, nie überschreiben.
                try { File.Copy(datei, datei + ".defekt", true); } catch { }
                // The broken original stays on disk until the next Schreiben replaces it. The
                // copy under ".defekt" keeps its contents.
                cache = new JsonObject();
            }
            return cache;
        }
    }

    public void Schreiben(JsonObject? o = null)
    {
        lock (sperre)
        {
            // Without an argument the cached object is written. If nothing was read yet, an empty
            // object replaces the file.
            o ??= cache ?? new JsonObject();
            cache = o;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
            // Writing goes to ".neu" first and then replaces the target in one move, so an
            // interrupted write leaves the old file whole.
            var neu = datei + ".neu";
            File.WriteAllText(neu, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(neu, datei, true);
        }
    }

    /// <summary>
    /// A missing key or a value of another JSON type gives the default. For example, the string "5"
    /// read through Zahl returns standard.
    /// </summary>
    public string Text(string k, string standard = "")
    {
        lock (sperre) return Lesen()[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : standard;
    }
    public bool Schalter(string k, bool standard)
    {
        lock (sperre) return Lesen()[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : standard;
    }
    public int Zahl(string k, int standard)
    {
        lock (sperre) return Lesen()[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : standard;
    }
    public long Zahl(string k, long standard)
    {
        lock (sperre) return Lesen()[k] is JsonValue v && v.TryGetValue<long>(out var n) ? n : standard;
    }

    public void Setzen(string k, JsonNode? wert)
    {
        // The lock is reentrant, so Lesen and Schreiben can take it again inside.
        lock (sperre)
        {
            var o = Lesen();
            // DeepClone is needed because a JsonNode can belong to only one parent.
            o[k] = wert?.DeepClone();
            Schreiben(o);
        }
    }
}
