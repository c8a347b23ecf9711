using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>
/// Schnell-Entsperren: zwei Wege am Passwort vorbei. Die PIN verpackt den Hauptschlüssel, nach 5 Fehlversuchen wird dieser Weg entfernt.
/// Hello legt den Hauptschlüssel geschützt ab. Beide Wege gelten nur für den Hauptschlüssel, zu dem sie eingerichtet wurden.
/// </summary>
public sealed class Schnell
{
    public const int MaxFehl = 5;

    private readonly JsonDatei datei;

    public Schnell(string ordner) { datei = new JsonDatei(Path.Combine(ordner, "schnell.json")); }

    public bool PinAktiv => datei.Lesen()["pin"] is JsonValue;
    public bool HelloAktiv => datei.Lesen()["hello"] is JsonValue;
    public int Fehlversuche => datei.Zahl("fehl", 0);
    public int PinLaenge => datei.Zahl("pinLaenge", 6);

    /// <summary>Der Fingerabdruck des Hauptschlüssels (SHA-256, gekürzt), an dem die Schnell-Daten ihrem Hauptschlüssel zugeordnet werden.</summary>
    private static string Kennung(byte[] roh) => Convert.ToHexString(SHA256.HashData(roh))[..16];

    public void PinSetzen(byte[] roh, string pin)
    {
        // Only 4 to 12 digits are allowed. Anything else throws before anything is stored.
        if (pin.Length < 4 || pin.Length > 12 || !pin.All(char.IsDigit)) throw new ArgumentException("pin");
        var paket = Krypto.PinVerpacken(roh, pin);
        var d = datei.Lesen();
        d["pin"] = Schutz.SchuetzenText(paket.ToJsonString(), "pin");
        d["fehl"] = 0;
        d["pinLaenge"] = pin.Length;
        // Ties the PIN to this main key. Pruefen discards it for any other key.
        d["kennung"] = Kennung(roh);
        datei.Schreiben(d);
    }

    /// <summary>
    /// The fingerprint and the Hello data stay in place.
    /// </summary>
    public void PinAus()
    {
        var d = datei.Lesen();
        d.Remove("pin");
        d.Remove("fehl");
        d.Remove("pinLaenge");
        datei.Schreiben(d);
    }

    /// <summary>Prüft eine PIN, liefert den Hauptschlüssel oder die noch verbleibenden Versuche. Nach zu vielen falschen PINs wird der Schutz entfernt.</summary>
    public (byte[]? Roh, int Restversuche) PinPruefen(string pin)
    {
        var d = datei.Lesen();
        string? geschuetzt = (string?)d["pin"];
        if (geschuetzt == null) return (null, 0);
        try
        {
            var paket = JsonNode.Parse(Schutz.LesenText(geschuetzt, "pin"))!.AsObject();
            var schluessel = Krypto.PinEntpacken(paket, pin);
            // A correct PIN resets the counter.
            d["fehl"] = 0;
            datei.Schreiben(d);
            return (schluessel, MaxFehl);
        }
        catch (CryptographicException)
        {
            int fehl = d["fehl"]?.GetValue<int>() ?? 0;
            fehl++;
            // The fifth wrong PIN removes the PIN entirely. With 4 failures recorded, the next one
            // deletes it and returns 0.
            if (fehl >= MaxFehl)
            {
                PinAus();
                return (null, 0);
            }
            d["fehl"] = fehl;
            datei.Schreiben(d);
            // The first wrong PIN leaves 4 tries.
            return (null, MaxFehl - fehl);
        }
    }

    public void HelloSetzen(byte[] roh)
    {
        var d = datei.Lesen();
        d["hello"] = Schutz.Schuetzen(roh, "hello");
        d["kennung"] = Kennung(roh);
        datei.Schreiben(d);
    }

    public void HelloAus()
    {
        var d = datei.Lesen();
        d.Remove("hello");
        datei.Schreiben(d);
    }

    /// <summary>Der für Hello abgelegte Hauptschlüssel, oder null wenn nicht nutzbar (Datei kopiert, anderer Rechner).</summary>
    public byte[]? HelloSchluessel()
    {
        try
        {
            string? geschuetzt = (string?)datei.Lesen()["hello"];
            return geschuetzt == null ? null : Schutz.Lesen(geschuetzt, "hello");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gehören die gespeicherten Schnell-Daten zu einem anderen Hauptschlüssel, werden PIN und Hello verworfen und false geliefert.
    /// </summary>
    public bool Pruefen(byte[] roh)
    {
        var d = datei.Lesen();
        string? k = (string?)d["kennung"];
        // Without a stored fingerprint any key is accepted. A mismatch removes both PIN and Hello
        // together.
        if (k != null && k != Kennung(roh))
        {
            d.Remove("pin");
            d.Remove("hello");
            d.Remove("fehl");
            d.Remove("kennung");
            datei.Schreiben(d);
            return false;
        }
        return true;
    }
}
