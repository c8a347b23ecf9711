/*
 * Decodes a migration URI whose "data" query parameter holds base64 protobuf bytes into a list of
 * login records. Lesen walks the outer message and hands each entry's bytes to Eintrag, which
 * reads the secret, name, issuer and numeric options and rebuilds an otpauth URI with a base32
 * secret. Kopf, Varint and Ueberspringen share a position passed by ref, so each call moves it
 * past what it read.
 */
using System.Text;
using System.Text.Json.Nodes;
namespace AlroVan.Kern;
public static class AuthMigration
{
    public static List<JsonObject> Lesen(string uri)
    {
        var start = uri.IndexOf("data=", StringComparison.OrdinalIgnoreCase);
        if (start < 0) throw new FormatException("migration");
        // URL-safe base64 characters are mapped back to standard ones, and spaces are turned back
        // into '+'.
        var b64 = Uri.UnescapeDataString(uri[(start + 5)..].Split('&')[0]).Replace('-', '+').Replace('_', '/').Replace(' ', '+');
        var data = Convert.FromBase64String(b64);
        var eintr = new List<JsonObject>();
        int p = 0;
        while (p < data.Length)
        {
            var (f, t) = Kopf(data, ref p);
            // Only field 1 with wire type 2 holds an entry; every other field is skipped by its
            // wire type.
            if (f == 1 && t == 2) { int l = (int)Varint(data, ref p); eintr.Add(Eintrag(data.AsSpan(p, l).ToArray())); p += l; }
            else Ueberspringen(data, ref p, t);
        }
        return eintr;
    }
    private static JsonObject Eintrag(byte[] d)
    {
        // These defaults apply when a field is absent: type 2 yields totp, digits 1 yields 6 and
        // algo 1 yields SHA1.
        byte[] secret = Array.Empty<byte>(); string name = "", issuer = ""; long type = 2, digits = 1, algo = 1, zaehler = 0;
        int p = 0;
        while (p < d.Length)
        {
            var (f, t) = Kopf(d, ref p);
            if (t == 2) { int l = (int)Varint(d, ref p); var v = d.AsSpan(p, l).ToArray(); p += l; if (f == 1) secret = v; else if (f == 2) name = Encoding.UTF8.GetString(v); else if (f == 3) issuer = Encoding.UTF8.GetString(v); }
            else if (t == 0) { long v = (long)Varint(d, ref p); if (f == 4) algo = v; else if (f == 5) digits = v; else if (f == 6) type = v; else if (f == 7) zaehler = v; }
            else Ueberspringen(d, ref p, t);
        }
        // A name such as "Issuer:alice" keeps only "alice".
        var sec = Base32(secret); var nm = name.Contains(':') ? name[(name.IndexOf(':') + 1)..].Trim() : name;
        var alg = algo == 2 ? "SHA256" : algo == 3 ? "SHA512" : "SHA1";
        // A digits value of 2 becomes 8 and any other value becomes 6; a counter is added only for
        // hotp.
        var uri = $"otpauth://{(type == 1 ? "hotp" : "totp")}/{Uri.EscapeDataString((issuer!="" ? issuer+":" : "") + nm)}?secret={sec}&issuer={Uri.EscapeDataString(issuer)}&algorithm={alg}&digits={(digits == 2 ? 8 : 6)}{(type == 1 ? $"&counter={zaehler}" : "")}";
        return new JsonObject { ["art"]="login", ["name"]= issuer != "" ? issuer : nm, ["benutzer"]=nm, ["totp"]=uri, ["ordner"]="Authenticator" };
    }
    /// <summary>
    /// The field number is in the upper bits and the wire type in the low three, so 0x12 gives
    /// field 2, type 2.
    /// </summary>
    private static (int, int) Kopf(byte[] d, ref int p) { ulong k = Varint(d, ref p); return ((int)(k >> 3), (int)(k & 7)); }
    private static ulong Varint(byte[] d, ref int p)
    {
        ulong r = 0; int s = 0;
        // The value is built from 7-bit groups, lowest first, and a set high bit means another
        // byte follows: 0xAC 0x02 gives 44 + (2 << 7) = 300.
        while (true) { byte b = d[p++]; r |= (ulong)(b & 0x7F) << s; if ((b & 0x80) == 0) return r; s += 7; }
    }
    private static void Ueberspringen(byte[] d, ref int p, int typ)
    {
        // Wire types 1 and 5 are fixed 8 and 4 bytes long; group types 3 and 4 throw.
        if (typ == 0) Varint(d, ref p); else if (typ == 1) p += 8; else if (typ == 5) p += 4;
        else if (typ == 2) { int l = (int)Varint(d, ref p); p += l; } else throw new FormatException("protobuf");
    }
    private static string Base32(byte[] b)
    {
        const string A = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"; var o = new StringBuilder(); int bits = 0, val = 0;
        // A symbol is emitted each time five bits have gathered, so byte 0xFF gives '7' (31) with
        // three bits left over.
        foreach (byte x in b) { val = (val << 8) | x; bits += 8; while (bits >= 5) { o.Append(A[(val >> (bits - 5)) & 31]); bits -= 5; } }
        // The leftover bits are padded with zeros on the right, so for 0xFF, 111 becomes 11100 =
        // 28, which is '4', giving "74" with no '=' padding.
        if (bits > 0) o.Append(A[(val << (5 - bits)) & 31]);
        return o.ToString();
    }
}
