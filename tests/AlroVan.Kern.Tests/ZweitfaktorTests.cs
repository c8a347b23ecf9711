/*
 * Tests the second factor: setup with Beginnen and Bestaetigen, TOTP checks that accept each code
 * only once even across instances, turning it off, and JsonDatei's handling of relative paths.
 * State lives in zweitfaktor.json in the given folder.
 */
namespace AlroVan.Kern.Tests;

public class ZweitfaktorTests
{
    [Fact]
    public void Bestaetigen_schaltet_ein_und_merkt_den_Beginn()
    {
        var z = new Zweitfaktor(Hilfe.Ordner());
        var (geheim, _) = z.Beginnen("anna@example.org");
        Assert.True(z.Bestaetigen(Krypto.Totp(geheim).code, "anna@example.org"));
        Assert.True(z.Aktiv);
        // Seit holds the confirmation time in seconds and must fall within the last minute.
        Assert.InRange(z.Seit, Zeit.Jetzt - 60, Zeit.Jetzt);
    }

    [Fact]
    public void Ein_benutzter_Code_gilt_nicht_noch_einmal_und_Aus_schaltet_ab()
    {
        var o = Hilfe.Ordner();
        var z = new Zweitfaktor(o);
        Assert.False(z.Bestaetigen("123456", "anna"));   // nichts begonnen
        var (geheim, adresse) = z.Beginnen("anna");
        // The second value from Beginnen is also accepted by Krypto.Totp and gives the same code
        // as the secret.
        Assert.Equal(Krypto.Totp(geheim).code, Krypto.Totp(adresse).code);
        var code = Krypto.Totp(geheim).code;
        Assert.True(z.Bestaetigen(code, "anna"));
        Assert.False(z.Pruefen(code));                     // schon beim Einrichten benutzt
        // The code for the next 30-second step has not been used yet.
        var naechster = Krypto.Totp(geheim, DateTimeOffset.UtcNow.AddSeconds(30)).code;
        Assert.True(new Zweitfaktor(o).Pruefen(naechster));
        // Used codes are stored in the file, so a new instance rejects the replay.
        Assert.False(new Zweitfaktor(o).Pruefen(naechster)); // auch nach einem Neustart
        // Eine gerade gesperrte Datei ist kein abgeschalteter zweiter Faktor.
        using (new FileStream(Path.Combine(o, "zweitfaktor.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => new Zweitfaktor(o).Aktiv);
        Assert.True(new Zweitfaktor(o).Aktiv);
        new Zweitfaktor(o).Aus();
        Assert.False(new Zweitfaktor(o).Aktiv);
        // Once turned off, Pruefen accepts any code, even an empty one.
        Assert.True(new Zweitfaktor(o).Pruefen(""));
    }

    [Fact]
    public void Eine_Datei_ohne_Ordner_liegt_im_Arbeitsordner()
    {
        var name = "alrovan-test-" + Guid.NewGuid().ToString("N") + ".json";
        try
        {
            // A bare file name resolves against the working directory, and the finally block
            // removes the file from there.
            new JsonDatei(name).Setzen("zahl", 3);
            Assert.Equal(3, new JsonDatei(Path.GetFullPath(name)).Zahl("zahl", 0));
        }
        finally { File.Delete(name); }
    }
}
