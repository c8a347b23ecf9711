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
        Assert.InRange(z.Seit, Zeit.Jetzt - 60, Zeit.Jetzt);
    }
}
