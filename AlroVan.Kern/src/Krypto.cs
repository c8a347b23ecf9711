/*
 * Wraps a random 32-byte vault key under keys that PBKDF2-SHA256 derives from a password, a
 * recovery code or a PIN, and encrypts entries, per-entry keys and shared items with AES-256-GCM.
 * Every ciphertext has the form Base64 nonce, a dot, then Base64 ciphertext with tag, as made by
 * Verschluesseln and parsed by Entschluesseln. Each caller passes a fixed associated-data label,
 * often with an id appended, so a ciphertext only decrypts in the context it was made for.
 * NeuerTresor builds the header JSON that Entsperren, MitWiedercode, NeuVerpacken and
 * NeuerWiedercode later read or rewrite in place. Shared items pass through ECDH P-256 and HKDF
 * before the same AES-GCM step, and stateless helpers generate passwords, rate strength and
 * compute TOTP codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlroVan.Kern;

/// <summary>
/// Kryptografie für den Tresor.
/// PBKDF2-SHA256 (600 000), AES-256-GCM.
/// </summary>
public static class Krypto
{
    /// <summary>
    /// Iteration counts for new wraps; each wrap stores its count in its JSON and unwrapping reads
    /// it from there, so changing these affects only wraps made afterwards.
    /// </summary>
    public const int Iter = 600_000;
    public const int WiederIter = 200_000;
    public const int PinIter = 300_000;

    // ---- Datenformen ---------------------------------------------------------

    public static string B64(ReadOnlySpan<byte> b) =>
        Convert.ToBase64String(b, Base64FormattingOptions.None);

    public static byte[] UnB64(string s) => Convert.FromBase64String(s);

    public static string B64Url(ReadOnlySpan<byte> b) =>
        B64(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[] UnB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64Url strips: a 22-character input gives 22 % 4 = 2, so (4 -
        // 2) % 4 = 2 '=' are appended, and a length divisible by 4 gets none.
        return UnB64(s + "===".Substring(0, (4 - s.Length % 4) % 4));
    }

    public static byte[] Zufall(int n) => RandomNumberGenerator.GetBytes(n);

    // ---- KDF + AEAD ----------------------------------------------------------

    public static byte[] Ableiten(string passwort, string salzB64, int iter) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passwort.Normalize(NormalizationForm.FormC)),
            UnB64(salzB64), iter, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Uses a fresh random 12-byte nonce per call and appends the 16-byte tag to the ciphertext, so
    /// 5 plaintext bytes give a 21-byte second part. A non-null aad is bound into the tag as UTF-8,
    /// and Entschluesseln must receive the same string.
    /// </summary>
    public static string Verschluesseln(byte[] schluessel, ReadOnlySpan<byte> daten, string? aad)
    {
        var iv = Zufall(12);
        var ct = new byte[daten.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(schluessel, 16);
        gcm.Encrypt(iv, daten, ct, tag, aad == null ? null : Encoding.UTF8.GetBytes(aad));
        var roh = new byte[ct.Length + 16];
        ct.CopyTo(roh, 0);
        tag.CopyTo(roh, ct.Length);
        return B64(iv) + "." + B64(roh);
    }

    /// <summary>
    /// Takes the last 16 bytes of the second part as the tag. A null or malformed string throws
    /// CryptographicException, and a wrong key or different aad makes Decrypt throw too, which is
    /// how callers detect a wrong password, code or PIN.
    /// </summary>
    public static byte[] Entschluesseln(byte[] schluessel, string text, string? aad)
    {
        var o = (text ?? "").Split('.');
        // Base64 never contains a dot, so a well-formed value splits into exactly two non-empty
        // parts.
        if (o.Length != 2 || o[0] == "" || o[1] == "")
            throw new CryptographicException("format");
        var iv = UnB64(o[0]);
        var roh = UnB64(o[1]);
        if (roh.Length < 16) throw new CryptographicException("format");
        var ct = roh.AsSpan(0, roh.Length - 16);
        var tag = roh.AsSpan(roh.Length - 16);
        var klar = new byte[ct.Length];
        using var gcm = new AesGcm(schluessel, 16);
        gcm.Decrypt(iv, ct, tag, klar, aad == null ? null : Encoding.UTF8.GetBytes(aad));
        return klar;
    }

    // ---- Wiederherstellungscode (26 Zeichen, 130 Bit) -----------------------

    public static string WiederCode()
    {
        // 32 symbols without I, O, 0 and 1; because 256 is a multiple of 32, byte % 32 picks each
        // symbol equally often, giving 5 bits per character and 130 bits over 26.
        const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var z = Zufall(26);
        var sb = new StringBuilder();
        for (int i = 0; i < 26; i++)
        {
            // A hyphen goes before characters 5, 10, 15, 20 and 25, giving groups of 5, 5, 5, 5, 5
            // and 1.
            if (i > 0 && i % 5 == 0) sb.Append('-');
            sb.Append(alpha[z[i] % 32]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only ASCII letters and digits after uppercasing, so hyphens, spaces and case typed by
    /// the user do not change the key derived from the code.
    /// </summary>
    public static string WiederNorm(string? c)
        => new string((c ?? "").ToUpperInvariant().Where(ch =>
            ch is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray());

    // ---- Kopf ----------------------------------------------------------------

    /// <summary>Neuer Tresor: Kopf (Passworthülle + Wiederherstellung), roher Schlüssel, Wiedercode.</summary>
    public static (JsonObject kopf, byte[] roh, string wiederCode) NeuerTresor(
        string passwort, int iter = Iter, int wiederIter = WiederIter)
    {
        // The password and the recovery code each wrap a copy of this same random key, so both
        // unlock to identical bytes and changing either leaves entries untouched.
        var roh = Zufall(32);
        var salz = B64(Zufall(16));
        var wSalz = B64(Zufall(16));
        var code = WiederCode();
        // Ableiten normalizes to NFC before UTF-8 encoding, so composed and decomposed forms of
        // the same characters derive the same key.
        var s = Ableiten(passwort, salz, iter);
        var ws = Ableiten(WiederNorm(code), wSalz, wiederIter);
        var kopf = new JsonObject
        {
            ["kdf"] = "PBKDF2-SHA256",
            ["salz"] = salz,
            ["iter"] = iter,
            ["schluessel"] = Verschluesseln(s, roh, "lanvedor-tresor"),
        };
        // The recovery wrap has its own salt and count under its own property, so it can be read
        // or replaced without touching the password wrap.
        kopf["wiederherstellung"] = new JsonObject
        {
            ["salz"] = wSalz,
            ["iter"] = wiederIter,
            ["schluessel"] = Verschluesseln(ws, roh, "lanvedor-tresor"),
        };
        // Only the derived wrapping keys are wiped; roh goes back to the caller.
        CryptographicOperations.ZeroMemory(s);
        CryptographicOperations.ZeroMemory(ws);
        return (kopf, roh, code);
    }

    /// <summary>Entsperrt den Tresor mit dem Passwort. Wirft CryptographicException bei falschem Passwort.</summary>
    public static byte[] Entsperren(JsonObject kopf, string passwort)
    {
        // Salt and count come from the header, so headers made with another iteration count still
        // open.
        var s = Ableiten(passwort, (string)kopf["salz"]!, (int)kopf["iter"]!);
        try
        {
            return Entschluesseln(s, (string)kopf["schluessel"]!, "lanvedor-tresor");
        }
        finally { CryptographicOperations.ZeroMemory(s); }
    }

    /// <summary>Entsperrt den Tresor mit dem Wiedercode.</summary>
    public static byte[] MitWiedercode(JsonObject kopf, string code)
    {
        // A header without a recovery object throws the same exception type as a wrong code.
        var w = kopf["wiederherstellung"] as JsonObject;
        if (w == null) throw new CryptographicException("keine_wiederherstellung");
        var s = Ableiten(WiederNorm(code), (string)w["salz"]!, (int)w["iter"]!);
        try
        {
            return Entschluesseln(s, (string)w["schluessel"]!, "lanvedor-tresor");
        }
        finally { CryptographicOperations.ZeroMemory(s); }
    }

    /// <summary>Hüllt den Tresor-Schlüssel neu in ein neues Passwort (Passwortwechsel).</summary>
    public static void NeuVerpacken(JsonObject kopf, byte[] roh, string passwort)
    {
        // Always uses Iter, so a password change also rewrites the stored count; the recovery wrap
        // stays valid because roh is unchanged.
        var salz = B64(Zufall(16));
        var s = Ableiten(passwort, salz, Iter);
        kopf["kdf"] = "PBKDF2-SHA256";
        kopf["salz"] = salz;
        kopf["iter"] = Iter;
        kopf["schluessel"] = Verschluesseln(s, roh, "lanvedor-tresor");
        CryptographicOperations.ZeroMemory(s);
    }

    /// <summary>Erzeugt einen neuen Wiedercode und gibt ihn zurück.</summary>
    public static string NeuerWiedercode(JsonObject kopf, byte[] roh)
    {
        var code = WiederCode();
        var salz = B64(Zufall(16));
        var ws = Ableiten(WiederNorm(code), salz, WiederIter);
        // Replaces the previous recovery object, so the old code stops opening this header.
        kopf["wiederherstellung"] = new JsonObject
        {
            ["salz"] = salz,
            ["iter"] = WiederIter,
            ["schluessel"] = Verschluesseln(ws, roh, "lanvedor-tresor"),
        };
        CryptographicOperations.ZeroMemory(ws);
        return code;
    }

    // ---- Einträge ------------------------------------------------------------

    public static string EintragVerschluesseln(byte[] schluessel, string id, JsonObject objekt) =>
        Verschluesseln(schluessel, Encoding.UTF8.GetBytes(objekt.ToJsonString()), "lanvedor-eintrag:" + id);

    /// <summary>
    /// The entry id is part of the associated data, so decrypting with a different id fails the tag
    /// check and a ciphertext cannot be moved to another entry.
    /// </summary>
    public static JsonObject EintragEntschluesseln(byte[] schluessel, string id, string text) =>
        JsonNode.Parse(Encoding.UTF8.GetString(
            Entschluesseln(schluessel, text, "lanvedor-eintrag:" + id)))!.AsObject();

    // ---- Freigaben -----------------------------------------------------------

    public static byte[] SchluesselEntpacken(byte[] tresorSchluessel, string id, string text) =>
        Entschluesseln(tresorSchluessel, text, "lanvedor-eintragschluessel:" + id);

    /// <summary>
    /// Wrapped entry keys use a label distinct from entry data, so neither kind of ciphertext
    /// decrypts as the other.
    /// </summary>
    public static string SchluesselVerpacken(byte[] tresorSchluessel, string id, byte[] roh) =>
        Verschluesseln(tresorSchluessel, roh, "lanvedor-eintragschluessel:" + id);

    public static string NeueId() => B64Url(Zufall(18));

    public static byte[] PrivatEntsperren(byte[] tresorSchluessel, string text) =>
        Entschluesseln(tresorSchluessel, text, "lanvedor-privat");

    /// <summary>
    /// Turns the raw ECDH secret into a 32-byte AES key with HKDF-SHA256, the info string tying it
    /// to one shared item.
    /// </summary>
    private static byte[] HkdfSchluessel(byte[] geteilt, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, geteilt, 32,
            salt: new byte[32], info: Encoding.UTF8.GetBytes(info));

    /// <summary>ECDH P-256 → HKDF-SHA256 (Info = "lanvedor-teilen:&lt;id&gt;") → AES-GCM.
    /// Format: Quellschlüssel (Base64):iv.ct.</summary>
    public static byte[] TeilenEntpacken(byte[] privatPkcs8, string id, string text)
    {
        // Expected input is Base64 sender key, a colon, then iv.ct; Base64 has no colon, and a
        // missing or leading colon is a format error.
        int p = text.IndexOf(':');
        if (p <= 0) throw new CryptographicException("format");
        var quellschluessel = UnB64(text[..p]);
        var blob = text[(p + 1)..];
        // Only an uncompressed P-256 point is accepted: prefix byte 4 followed by 32-byte X and
        // 32-byte Y.
        if (quellschluessel.Length != 65 || quellschluessel[0] != 4)
            throw new CryptographicException("format");

        using var eigen = ECDiffieHellman.Create();
        eigen.ImportPkcs8PrivateKey(privatPkcs8, out _);
        using var fremd = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = quellschluessel[1..33],
                Y = quellschluessel[33..65],
            },
        });
        // The shared secret is wiped once the AES key exists; the same label serves as HKDF info
        // and AES-GCM associated data.
        var geteilt = eigen.DeriveRawSecretAgreement(fremd.PublicKey);
        var s = HkdfSchluessel(geteilt, "lanvedor-teilen:" + id);
        CryptographicOperations.ZeroMemory(geteilt);
        return Entschluesseln(s, blob, "lanvedor-teilen:" + id);
    }

    // ---- Schnell-PIN ---------------------------------------------------------

    public static JsonObject PinVerpacken(byte[] roh, string pin)
    {
        // Returns a self-contained object of salt, count and wrapped key for PinEntpacken; its own
        // label keeps it from opening as a header wrap.
        var salz = B64(Zufall(16));
        var s = Ableiten(pin, salz, PinIter);
        var o = new JsonObject
        {
            ["salz"] = salz,
            ["iter"] = PinIter,
            ["schluessel"] = Verschluesseln(s, roh, "lanvedor-pin"),
        };
        CryptographicOperations.ZeroMemory(s);
        return o;
    }

    public static byte[] PinEntpacken(JsonObject o, string pin)
    {
        var s = Ableiten(pin, (string)o["salz"]!, (int)o["iter"]!);
        try { return Entschluesseln(s, (string)o["schluessel"]!, "lanvedor-pin"); }
        finally { CryptographicOperations.ZeroMemory(s); }
    }

    // ---- Passwortgenerator ---------------------------------------------------

    public static string Passwort(
        int laenge = 20, bool gross = true, bool klein = true,
        bool ziffern = true, bool zeichen = true, bool aehnlicheMeiden = true)
    {
        const string sGross = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string sGrossOhne = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string sKlein = "abcdefghijklmnopqrstuvwxyz";
        const string sKleinOhne = "abcdefghijkmnopqrstuvwxyz";
        const string sZiffern = "0123456789";
        const string sZiffernOhne = "23456789";
        const string sZeichen = "!#$%&*+-=?@_~.,:;";

        // Each character is drawn uniformly from the combined pool, so larger classes appear more
        // often.
        var pool = (klein ? (aehnlicheMeiden ? sKleinOhne : sKlein) : "")
                 + (gross ? (aehnlicheMeiden ? sGrossOhne : sGross) : "")
                 + (ziffern ? (aehnlicheMeiden ? sZiffernOhne : sZiffern) : "")
                 + (zeichen ? sZeichen : "");
        // With all classes off, the pool falls back to lowercase, and the check below passes
        // because every flag is false.
        if (pool == "") pool = sKleinOhne;
        // Out-of-range lengths are clamped, e.g. 200 becomes 128 and 0 becomes 4.
        laenge = int.Clamp(laenge, 4, 128);

        string erzeuge()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < laenge; i++)
                sb.Append(pool[RandomNumberGenerator.GetInt32(pool.Length)]);
            return sb.ToString();
        }

        string p;
        while (true)
        {
            p = erzeuge();
            // Below 8 characters any draw is accepted; from 8 on, draws repeat until each
            // requested class appears, symbols meaning any non-letter-or-digit.
            if (laenge < 8) break;
            bool ok = (!gross || p.Any(char.IsUpper))
                   && (!klein || p.Any(char.IsLower))
                   && (!ziffern || p.Any(char.IsDigit))
                   && (!zeichen || !p.All(char.IsLetterOrDigit));
            if (ok) break;
        }
        return p;
    }

    public static string WortPasswort(
        int anzahl = 5, string trenner = "-", bool gross = true, bool ziffer = true)
    {
        var w = Woerter.Liste;
        var wort = new List<string>();
        // Count is clamped to 2..12; a digit 0 to 9 is appended to the last word rather than added
        // as a separate part.
        for (int i = 0; i < int.Clamp(anzahl, 2, 12); i++)
        {
            var x = w[RandomNumberGenerator.GetInt32(w.Length)];
            wort.Add(gross ? char.ToUpperInvariant(x[0]) + x[1..] : x);
        }
        if (ziffer) wort[^1] += RandomNumberGenerator.GetInt32(10);
        return string.Join(trenner, wort);
    }

    /// <summary>(Kennzahl 0–4, Bit).</summary>
    public static (int stufe, int bit) Staerke(string pw)
    {
        if (string.IsNullOrEmpty(pw)) return (0, 0);
        // Pool size adds 26, 26, 10 and 33 per class present, and length counts at most twice the
        // number of distinct characters, so repeats add little.
        int q = 0;
        if (pw.Any(char.IsLower)) q += 26;
        if (pw.Any(char.IsUpper)) q += 26;
        if (pw.Any(char.IsDigit)) q += 10;
        if (pw.Any(c => !char.IsLetterOrDigit(c))) q += 33;
        int versch = pw.Distinct().Count();
        // For "Abc12345": pool 62, 8 distinct, bit = log2(62) × 8 ≈ 47.6; it contains "123" and
        // "abc", so 24 is subtracted to 23.6, giving stufe 0 and bit 23.
        double bit = Math.Log2(Math.Max(q, 2)) * Math.Min(pw.Length, versch * 2.0);
        var niedrig = pw.ToLowerInvariant();
        string[] muster = { "123", "abc", "qwert", "asdf", "passw", "passwort", "password", "hallo", "admin", "1111", "0000", "love", "letmein" };
        // Each listed pattern found costs 12 bits once, and overlapping patterns count separately.
        foreach (var m in muster)
            if (niedrig.Contains(m)) bit -= 12;
        bit = Math.Max(0, bit);
        int stufe = bit < 28 ? 0 : bit < 45 ? 1 : bit < 60 ? 2 : bit < 80 ? 3 : 4;
        return (stufe, (int)bit);
    }

    // ---- SHA-1-Hex -----------------------------------------------------------

    public static string Sha1Hex(string text)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    // ---- TOTP (RFC 6238) -----------------------------------------------------

    private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Shifts 5 bits per character into wert and emits a byte whenever 8 are pending; trailing bits
    /// are dropped, so 16 characters give 10 bytes.
    /// </summary>
    private static byte[] UnBase32(string s)
    {
        s = new string(s.ToUpperInvariant().Where(c => c is not (' ' or '-' or '=')).ToArray());
        int bits = 0, wert = 0;
        var liste = new List<byte>();
        foreach (var c in s)
        {
            int i = B32.IndexOf(c);
            if (i < 0) throw new FormatException("base32");
            wert = (wert << 5) | i;
            bits += 5;
            if (bits >= 8)
            {
                liste.Add((byte)((wert >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return liste.ToArray();
    }

    public static (string geheimnis, int stellen, int periode, string algo) TotpLesen(string quelle)
    {
        // Accepts a bare Base32 secret or an otpauth URI, whose query keys match
        // case-insensitively with the first duplicate winning.
        var q = (quelle ?? "").Trim();
        string geheimnis = q;
        int stellen = 6, periode = 30;
        string algo = "SHA1";
        if (q.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            var ab = q.Contains('?') ? q[(q.IndexOf('?') + 1)..] : "";
            var pa = ab.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
                .GroupBy(x => x[0].ToLowerInvariant())
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]));
            geheimnis = pa.GetValueOrDefault("secret", "");
            // int.TryParse sets 0 on failure, so an unparsable value ends in the range check below
            // and throws FormatException.
            if (pa.TryGetValue("digits", out var d)) int.TryParse(d, out stellen);
            if (pa.TryGetValue("period", out var p)) int.TryParse(p, out periode);
            if (pa.TryGetValue("algorithm", out var aa)) algo = aa.ToUpperInvariant();
        }
        geheimnis = new string(geheimnis.ToUpperInvariant()
            .Where(c => c is not (' ' or '-' or '=')).ToArray());
        // Allows only Base32 letters, 6 to 8 digits and a period of 10 to 300 seconds; the
        // algorithm name is not checked here.
        if (geheimnis == "" || geheimnis.Any(c => B32.IndexOf(c) < 0)
            || stellen is < 6 or > 8 || periode is < 10 or > 300)
            throw new FormatException("totp");
        return (geheimnis, stellen, periode, algo);
    }

    public static (string code, int rest, int periode) Totp(string quelle, DateTimeOffset? jetzt = null)
    {
        var (gh, stellen, periode, algo) = TotpLesen(quelle);
        // The counter is whole periods since the Unix epoch, written big-endian into 8 bytes; sek
        // = 100 and periode = 30 give counter 3.
        long sek = (jetzt ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        long zeit = sek / periode;
        var d = new byte[8];
        for (int i = 7; i >= 0; i--) { d[i] = (byte)(zeit & 0xFF); zeit >>= 8; }
        var s = UnBase32(gh);
        // Any other algorithm name falls back to HMAC-SHA1.
        byte[] h = algo switch
        {
            "SHA256" => HMACSHA256.HashData(s, d),
            "SHA512" => HMACSHA512.HashData(s, d),
            _ => HMACSHA1.HashData(s, d),
        };
        // The low 4 bits of the last hash byte pick an offset; 31 bits read there are reduced
        // modulo 10^stellen and zero-padded.
        int o = h[^1] & 0x0F;
        int zahl = ((h[o] & 0x7F) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3])
            % (int)Math.Pow(10, stellen);
        // rest counts seconds left in the period: sek = 100, periode = 30 gives 30 - 10 = 20.
        return (zahl.ToString().PadLeft(stellen, '0'), periode - (int)(sek % periode), periode);
    }
}
