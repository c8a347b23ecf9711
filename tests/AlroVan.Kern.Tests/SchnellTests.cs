/*
 * Tests quick unlock by PIN and by Hello. Each test gets an open vault copy from TresorVorlage and
 * keeps the Schnell data in that copy's folder. A fresh Schnell instance is created again and
 * again to show that the PIN, the failure counter and the Hello key persist in the folder's
 * schnell.json.
 */
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class SchnellTests(TresorVorlage v) : IClassFixture<TresorVorlage>
{
    [Fact]
    public void Pin_setzen_und_damit_entsperren()
    {
        var t = v.Kopie(out var o);
        var id = t.Speichern(new JsonObject { ["name"] = "Bank" });
        var s = new Schnell(o);
        // Rejected: too short (3 digits), too long (13 digits) and a non-digit.
        foreach (var falsch in new[] { "123", "1234567890123", "12a4" })
            Assert.Throws<ArgumentException>(() => s.PinSetzen(t.SchluesselKopie(), falsch));
        Assert.False(s.PinAktiv);
        s.PinSetzen(t.SchluesselKopie(), "2468");
        t.Sperren();
        var neu = new Schnell(o);
        Assert.Equal((true, 4), (neu.PinAktiv, neu.PinLaenge));
        // A correct PIN returns the raw vault key together with the full MaxFehl attempts, and
        // Oeffnen accepts that key.
        var (roh, rest) = neu.PinPruefen("2468");
        Assert.Equal(Schnell.MaxFehl, rest);
        t.Oeffnen(roh!);
        Assert.Equal("Bank", (string?)t.Holen(id)!["name"]);
    }

    [Fact]
    public void Fuenf_falsche_PINs_entfernen_die_PIN()
    {
        var t = v.Kopie(out var o);
        new Schnell(o).PinSetzen(t.SchluesselKopie(), "2468");
        Assert.Equal((null, 4), new Schnell(o).PinPruefen("1111"));
        // Die richtige PIN setzt den Zaehler zurueck.
        Assert.NotNull(new Schnell(o).PinPruefen("2468").Roh);
        // Each try uses a new instance, so the counter comes from the file. Five wrong tries count
        // 4 to 0, and the last one removes the PIN.
        Assert.Equal([4, 3, 2, 1, 0], Enumerable.Range(0, 5).Select(_ => new Schnell(o).PinPruefen("1111").Restversuche));
        var s = new Schnell(o);
        Assert.False(s.PinAktiv);
        Assert.Equal((null, 0), s.PinPruefen("2468"));
    }

    [Fact]
    public void Hello_Schluessel_wird_abgelegt_und_gelesen()
    {
        var t = v.Kopie(out var o);
        new Schnell(o).HelloSetzen(t.SchluesselKopie());
        var s = new Schnell(o);
        Assert.True(s.HelloAktiv);
        Assert.Equal(t.SchluesselKopie(), s.HelloSchluessel());
        s.HelloAus();
        Assert.Null(new Schnell(o).HelloSchluessel());
        // Unlesbar (etwa von einem anderen Rechner kopiert): kein Schluessel, keine Ausnahme
        var fremd = Hilfe.Ordner();
        // A Hello value that cannot be unprotected on this machine yields null instead of
        // throwing.
        File.WriteAllText(Path.Combine(fremd, "schnell.json"), "{\"hello\":\"d1:AAAA\"}");
        Assert.Null(new Schnell(fremd).HelloSchluessel());
    }

    [Fact]
    public void Ein_anderer_Tresorschluessel_setzt_PIN_und_Hello_zurueck()
    {
        var t = v.Kopie(out var o);
        var s = new Schnell(o);
        s.PinSetzen(t.SchluesselKopie(), "2468");
        s.HelloSetzen(t.SchluesselKopie());
        Assert.True(s.Pruefen(t.SchluesselKopie()));
        Assert.True(s.PinAktiv && s.HelloAktiv);
        // Pruefen with a different vault key returns false and clears both PIN and Hello.
        Assert.False(s.Pruefen(Krypto.Zufall(32)));
        var neu = new Schnell(o);
        Assert.False(neu.PinAktiv || neu.HelloAktiv);
        // With nothing set up, any key passes.
        Assert.True(neu.Pruefen(Krypto.Zufall(32)));
    }
}
