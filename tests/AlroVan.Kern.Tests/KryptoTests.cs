/*
 * Checks Krypto's generators, strength estimate and one-time codes. Random passwords must contain
 * every chosen character class and avoid look-alike characters. Word passwords must come from
 * Woerter.Liste. Staerke must return fixed number pairs. TOTP codes at fixed Unix times must match
 * expected 8-digit values for three hash algorithms, and malformed sources must throw
 * FormatException.
 */
namespace AlroVan.Kern.Tests;

public class KryptoTests
{
    [Fact]
    public void Passwort_enthaelt_jede_gewaehlte_Klasse()
    {
        // The output is random, so it is drawn 50 times to make a class missing by chance show up.
        for (int i = 0; i < 50; i++)
        {
            var p = Krypto.Passwort(8);
            Assert.Equal(8, p.Length);
            Assert.True(p.Any(char.IsUpper) && p.Any(char.IsLower) && p.Any(char.IsDigit) && !p.All(char.IsLetterOrDigit), p);
            // These look-alike characters are left out under the default settings.
            Assert.DoesNotContain(p, c => "IlO01".Contains(c));
        }
        // Laenge auf 4..128 begrenzt; ohne gewaehlte Klasse Kleinbuchstaben
        Assert.Matches("^[0-9]{4}$", Krypto.Passwort(2, gross: false, klein: false, zeichen: false, aehnlicheMeiden: false));
        // 500 is capped to 128. The pattern excludes l, so look-alikes are still avoided in this
        // call.
        Assert.Matches("^[a-km-z]{128}$", Krypto.Passwort(500, false, false, false, false));
    }

    [Fact]
    public void Wortpasswort_aus_der_Liste()
    {
        // By default every word is capitalised and the last word gets a trailing digit. The test
        // strips the digit and lowercases the first letter before looking the word up.
        var teile = Krypto.WortPasswort(4, " ").Split(' ');
        Assert.Equal(4, teile.Length);
        Assert.Matches("[0-9]$", teile[^1]);
        teile[^1] = teile[^1][..^1];
        Assert.All(teile, w => Assert.Contains(char.ToLowerInvariant(w[0]) + w[1..], Woerter.Liste));
        Assert.All(teile, w => Assert.True(char.IsUpper(w[0])));
        // A count of 1 still yields two words, so the word count has a lower bound above 1.
        Assert.Matches("^[a-z]+-[a-z]+$", Krypto.WortPasswort(1, "-", gross: false, ziffer: false));
    }

    [Fact]
    public void Staerke()
    {
        // The exact pairs pin down the scoring, so any change to the formula breaks these lines.
        Assert.Equal((0, 0), Krypto.Staerke(""));
        Assert.Equal((0, 9), Krypto.Staerke("aaaaaaaa"));      // Wiederholung zaehlt wenig
        Assert.Equal((1, 37), Krypto.Staerke("qmxbvzrt"));
        Assert.Equal((0, 13), Krypto.Staerke("passwort"));     // bekannte Muster ziehen ab
        Assert.Equal((4, 105), Krypto.Staerke("Xk9#mQ2$vL7!pR4@"));
    }

    // RFC 6238, Anhang B: 8 Stellen, je Verfahren ein eigenes Geheimnis.
    [Theory]
    [InlineData("SHA1", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", "94287082 07081804 14050471 89005924 69279037 65353130")]
    [InlineData("SHA256", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA====",
        "46119246 68084774 67062674 91819424 90698825 77737706")]
    [InlineData("SHA512", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA=",
        "90693936 25091201 99943326 93441116 38618901 47863826")]
    public void Totp_nach_RFC_6238(string algo, string geheim, string codes)
    {
        // 1111111109 and 1111111111 fall into adjacent 30-second windows. 20000000000 lies beyond
        // the range of unsigned 32-bit seconds.
        long[] zeiten = [59, 1111111109, 1111111111, 1234567890, 2000000000, 20000000000];
        var quelle = $"otpauth://totp/t?secret={geheim}&digits=8&algorithm={algo.ToLowerInvariant()}";
        Assert.Equal(codes.Split(' '), zeiten.Select(z => Krypto.Totp(quelle, DateTimeOffset.FromUnixTimeSeconds(z)).code));
        // At 65 s the window started at 60, so 90 − 65 = 25 seconds remain.
        Assert.Equal(25, Krypto.Totp(quelle, DateTimeOffset.FromUnixTimeSeconds(65)).rest);
    }

    [Fact]
    public void Totp_Quellen_die_abgelehnt_werden()
    {
        // Each of these is rejected: an empty source, a missing secret, a '1' that is not Base32,
        // digits of 5, 9 or non-numeric, and a period of 5 or 301.
        foreach (var q in new[]
        {
            "", "otpauth://totp/x?digits=6", "GEZD1", "otpauth://totp/x?secret=GEZDGNBV&digits=5",
            "otpauth://totp/x?secret=GEZDGNBV&digits=9", "otpauth://totp/x?secret=GEZDGNBV&digits=acht",
            "otpauth://totp/x?secret=GEZDGNBV&period=5", "otpauth://totp/x?secret=GEZDGNBV&period=301",
        })
            Assert.Throws<FormatException>(() => Krypto.Totp(q));
        // Ein nacktes Geheimnis, klein und mit Leerzeichen, gilt.
        Assert.Equal(("GEZDGNBV", 6, 30, "SHA1"), Krypto.TotpLesen(" gezd gnbv "));
    }
}
