/*
 * Turns bytes or text into a prefixed string that only the current user can read back, and
 * reverses it. Both directions build the same additional data from the fixed Zusatz bytes plus the
 * UTF-8 purpose, so Lesen must get the same zweck that Schuetzen got. On Windows the work goes to
 * DPAPI with CurrentUser scope. Elsewhere a SHA-256 over a per-user random key file plus that data
 * becomes the key for Krypto. The prefix of the stored text selects the reading path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlroVan.Kern;

/// <summary>Zugriffsschutz (DPAPI unter Windows, Ableitung sonst).</summary>
public static class Schutz
{
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("AlroVan Windows 1");

    /// <summary>
    /// Schützt Bytes und gibt einen lesbaren Text zurück. Format "d1:" (DPAPI) oder "t2:"; "t1:"
    /// (Schlüssel nur aus dem Zweck) wird noch gelesen.
    /// </summary>
    public static string Schuetzen(byte[] daten, string zweck = "")
    {
        // An empty purpose still gives non-empty additional data, and a different purpose on
        // reading gives DPAPI different entropy or Krypto a different key.
        var zusatz = Zusatz.Concat(Encoding.UTF8.GetBytes(zweck)).ToArray();
        if (OperatingSystem.IsWindows())
        {
            var roh = ProtectedData.Protect(daten, zusatz, DataProtectionScope.CurrentUser);
            return "d1:" + Convert.ToBase64String(roh);
        }
        // The 32-byte key is SHA-256 over the file secret followed by the additional data, so both
        // the user's key file and the purpose must match on reading.
        var schluessel = SHA256.HashData([.. Geheim(), .. zusatz]);
        return "t2:" + Krypto.Verschluesseln(schluessel, daten, "schutz");
    }

    /// <summary>Liest Text und gibt die geschützten Bytes zurück.</summary>
    public static byte[] Lesen(string text, string zweck = "")
    {
        var zusatz = Zusatz.Concat(Encoding.UTF8.GetBytes(zweck)).ToArray();
        // A "d1:" text on a system other than Windows skips this branch and ends at the exception
        // below, as does any unknown prefix.
        if (text.StartsWith("d1:") && OperatingSystem.IsWindows())
        {
            var roh = Convert.FromBase64String(text[3..]);
            return ProtectedData.Unprotect(roh, zusatz, DataProtectionScope.CurrentUser);
        }
        if (text.StartsWith("t1:"))
        {
            // The "t1:" key comes from the additional data alone, without the file secret.
            var schluessel = SHA256.HashData(zusatz);
            return Krypto.Entschluesseln(schluessel, text[3..], "schutz");
        }
        if (text.StartsWith("t2:"))
            return Krypto.Entschluesseln(SHA256.HashData([.. Geheim(), .. zusatz]), text[3..], "schutz");
        throw new CryptographicException("schutz");
    }

    /// <summary>
    /// Ohne DPAPI: ein zufälliger Schlüssel je Benutzer, beim ersten Gebrauch angelegt und nur für
    /// ihn lesbar, außerhalb des Datenordners.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static byte[] Geheim()
    {
        var datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "LANVEDOR Passwortmanager", "schutz.key");
        // The lock on the shared static array lets only one thread in the process create the file
        // when the first calls run at the same time.
        lock (Zusatz)
        {
            if (!File.Exists(datei))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
                // CreateNew never overwrites an existing key, and the Unix mode gives read and
                // write to the owner only.
                using var f = new FileStream(datei, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
                f.Write(Krypto.Zufall(32));
            }
            // The key bytes are read from disk on every call and are not cached.
            return File.ReadAllBytes(datei);
        }
    }

    public static string SchuetzenText(string s, string zweck = "") => Schuetzen(Encoding.UTF8.GetBytes(s), zweck);
    public static string LesenText(string s, string zweck = "") => Encoding.UTF8.GetString(Lesen(s, zweck));
}
