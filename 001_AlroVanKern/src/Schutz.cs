using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlroVan.Kern;

/// <summary>Zugriffsschutz (DPAPI unter Windows, Ableitung sonst).</summary>
public static class Schutz
{
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("AlroVan Windows 1");

    /// <summary>
    /// Schützt Bytes und gibt einen lesbaren Text zurück. Format "d1:" (DPAPI) oder "t1:".
    /// </summary>
    public static string Schuetzen(byte[] daten, string zweck = "")
    {
        var zusatz = Zusatz.Concat(Encoding.UTF8.GetBytes(zweck)).ToArray();
        if (OperatingSystem.IsWindows())
        {
            var roh = ProtectedData.Protect(daten, zusatz, DataProtectionScope.CurrentUser);
            return "d1:" + Convert.ToBase64String(roh);
        }
        var schluessel = SHA256.HashData(zusatz);
        return "t1:" + Krypto.Verschluesseln(schluessel, daten, "schutz");
    }

    /// <summary>Liest Text und gibt die geschützten Bytes zurück.</summary>
    public static byte[] Lesen(string text, string zweck = "")
    {
        var zusatz = Zusatz.Concat(Encoding.UTF8.GetBytes(zweck)).ToArray();
        if (text.StartsWith("d1:") && OperatingSystem.IsWindows())
        {
            var roh = Convert.FromBase64String(text[3..]);
            return ProtectedData.Unprotect(roh, zusatz, DataProtectionScope.CurrentUser);
        }
        if (text.StartsWith("t1:"))
        {
            var schluessel = SHA256.HashData(zusatz);
            return Krypto.Entschluesseln(schluessel, text[3..], "schutz");
        }
        throw new CryptographicException("schutz");
    }

    public static string SchuetzenText(string s, string zweck = "") => Schuetzen(Encoding.UTF8.GetBytes(s), zweck);
    public static string LesenText(string s, string zweck = "") => Encoding.UTF8.GetString(Lesen(s, zweck));
}
