/*
 * Manages a TOTP second factor stored in zweitfaktor.json under the given data folder. Setup has
 * two steps: Beginnen creates a random secret that is held only in memory and returns it with an
 * otpauth URI. Bestaetigen then stores that secret through Schutz.SchuetzenText, but only after
 * the authenticator app produces a matching code. Pruefen checks later codes against the stored
 * secret and saves the last accepted 30-second step, so a code cannot be reused. Aus disables the
 * factor, and QrSvg renders text such as the otpauth URI as an SVG QR code.
 */
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

namespace AlroVan.Kern;

/// Zweiter Faktor: ein privater TOTP-Schluessel.
public sealed class Zweitfaktor
{
    private readonly JsonDatei datei;
    /// <summary>
    /// The secret from Beginnen waits here for confirmation. It exists only in this instance, so
    /// after a restart Bestaetigen returns false until Beginnen runs again.
    /// </summary>
    private string? wartend;

    public Zweitfaktor(string daten) { datei = new JsonDatei(Path.Combine(daten, "zweitfaktor.json")); }

    /// <summary>
    /// Requires both the switch and a non-empty stored secret, and Aus clears both.
    /// </summary>
    public bool Aktiv => datei.Schalter("an", false) && datei.Text("geheim") != "";
    public string Konto => datei.Text("konto");
    public long Seit => datei.Zahl("seit", 0L);

    /// <summary>
    /// Uses the RFC 4648 Base32 alphabet without '=' padding. wert only needs its lowest bits, so
    /// high bits shifted out do not matter, and each 5-bit group is masked with 31. The 20 bytes
    /// from Beginnen are 160 bits, exactly 32 characters, so the trailing partial group never
    /// occurs for them.
    /// </summary>
    private static string Base32(byte[] b)
    {
        const string zeichen = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var ausgabe = new StringBuilder();
        int bits = 0; int wert = 0;
        foreach (var x in b)
        {
            wert = (wert << 8) | x; bits += 8;
            while (bits >= 5) { ausgabe.Append(zeichen[(wert >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) ausgabe.Append(zeichen[(wert << (5 - bits)) & 31]);
        return ausgabe.ToString();
    }

    /// Ein neuer Schluessel liegt bereit; geprueft wird erst, wenn die App ihn bestaetigt.
    public (string geheim, string adresse) Beginnen(string konto)
    {
        wartend = Base32(Krypto.Zufall(20));
        var name = Uri.EscapeDataString("LANVEDOR Passwortmanager:" + konto);
        // The 6 digits and 30-second period here must agree with the length check and step size in
        // Passt.
        return (wartend, $"otpauth://totp/{name}?secret={wartend}&issuer={Uri.EscapeDataString("LANVEDOR Passwortmanager")}&algorithm=SHA1&digits=6&period=30");
    }

    public bool Bestaetigen(string code, string konto)
    {
        // A last step of -1 lets any step in the window match, because no code has been used yet.
        if (wartend is null || !Passt(wartend, code, -1, out var schritt)) return false;
        var inhalt = datei.Lesen();
        inhalt["an"] = true;
        inhalt["geheim"] = Schutz.SchuetzenText(wartend, "zweitfaktor");
        inhalt["konto"] = konto;
        inhalt["seit"] = Zeit.Jetzt;
        // Saving the matched step means a later Pruefen rejects the confirmation code itself.
        inhalt["letzter"] = schritt;
        datei.Schreiben(inhalt);
        wartend = null;
        return true;
    }

    /// Jeder Code zaehlt genau einmal, auch nach einem Neustart.
    public bool Pruefen(string code)
    {
        // With no active factor, every input passes, even an empty code.
        if (!Aktiv) return true;
        string geheim;
        // Any exception while reading back the secret counts as a failed check rather than
        // propagating.
        try { geheim = Schutz.LesenText(datei.Text("geheim"), "zweitfaktor"); }
        catch { return false; }
        var letzter = datei.Zahl("letzter", -1L);
        if (!Passt(geheim, code, letzter, out var schritt)) return false;
        // The step is saved at once, so replaying this code or an older one fails even across
        // restarts.
        datei.Setzen("letzter", schritt);
        return true;
    }

    /// Ein Code gilt im Schritt selbst und den beiden danebenliegenden.
    private static bool Passt(string geheim, string code, long letzter, out long schritt)
    {
        // Non-digits are dropped, so "123 456" becomes "123456". A null code becomes empty and
        // never matches because of the length check.
        code = new string((code ?? "").Where(char.IsDigit).ToArray());
        var jetzt = DateTimeOffset.UtcNow;
        // The loop checks the steps for now minus 30 seconds, now, and now plus 30 seconds. At
        // Unix time 3000015 these are 99999, 100000 and 100001; with letzter = 100000, only 100001
        // can still match.
        for (var versatz = -1; versatz <= 1; versatz++)
        {
            var zeit = jetzt.AddSeconds(versatz * 30);
            schritt = zeit.ToUnixTimeSeconds() / 30;
            if (schritt > letzter && Krypto.Totp(geheim, zeit).code == code && code.Length == 6) return true;
        }
        schritt = -1;
        return false;
    }

    public void Aus()
    {
        var inhalt = datei.Lesen();
        inhalt["an"] = false;
        // Konto and seit stay in the file. Only the switch, the secret and the replay marker are
        // cleared, and a pending setup is dropped.
        inhalt.Remove("geheim");
        inhalt.Remove("letzter");
        datei.Schreiben(inhalt);
        wartend = null;
    }

    /// Ein QR-Code als SVG-Bild, ohne Bilddatei.
    public static string QrSvg(string text)
    {
        using var generator = new QRCodeGenerator();
        using var daten = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = daten.ModuleMatrix;
        int n = matrix.Count;
        var svg = new StringBuilder();
        // The viewBox is n by n modules over a white rect, so one SVG unit equals one module.
        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {n} {n}\" shape-rendering=\"crispEdges\" preserveAspectRatio=\"xMidYMid meet\"><rect width=\"{n}\" height=\"{n}\" fill=\"#fff\"/><path fill=\"#000\" d=\"");
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (matrix[y][x])
                {
                    // Runs of dark modules in a row merge into one rectangle. Modules at x=2,3,4
                    // in row 5 give "M2 5h3v1h-3z", and x jumps to 4 so that the loop continues at
                    // 5.
                    int breite = 1;
                    while (x + breite < n && matrix[y][x + breite]) breite++;
                    svg.Append($"M{x} {y}h{breite}v1h-{breite}z");
                    x += breite - 1;
                }
        svg.Append("\"/></svg>");
        return svg.ToString();
    }
}
