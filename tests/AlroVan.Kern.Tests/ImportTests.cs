/*
 * Checks that the importer turns CSV, JSON and XML exports from other password managers, and
 * authenticator migration links, into vault entries. Entries are JsonObjects with German keys such
 * as name, url, benutzer, passwort, notiz, totp and ordner. File cases write text into a fresh
 * folder and read it back through Import.Datei, the same path a user's file takes. Raw text goes
 * straight to Import.Csv. The TresorVorlage fixture gives a vault copy for the duplicate check. A
 * theory exports with each writer and reads the result back.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class ImportTests(TresorVorlage v) : IClassFixture<TresorVorlage>
{
    /// <summary>
    /// Each call uses its own new folder, so equal file names in different tests never collide.
    /// </summary>
    static string Datei(string name, string text)
    {
        var p = Path.Combine(Hilfe.Ordner(), name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>
    /// Turns a node into a comparable string: string values come back unquoted, other values come
    /// back as JSON text (true becomes "true"), and a missing node becomes "". As a result, an
    /// absent key and an empty one compare equal.
    /// </summary>
    static string W(JsonNode? n) => n is JsonValue w && w.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

    [Fact]
    public void Bitwarden_Csv_in_den_Tresor()
    {
        // The first row carries a folder, favorite 1, a written backslash-n in the notes and two
        // URIs in one quoted cell. The assertions show that the first URI becomes url, the
        // backslash-n becomes a real line break and 1 becomes true.
        var r = Import.Datei(Datei("bw.csv",
            "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
            "Arbeit,1,login,Mail,Zeile 1\\nZeile 2,,0,\"https://mail.example,https://alt.example\",anna,p1,JBFHX9CSUMMI2IFV\n" +
            ",,login,Mail,,,0,https://www.mail.example,Anna,p1,\n" +
            ",,note,Zettel,nur Text,,0,,,,\n"));
        Assert.Equal("Bitwarden", r.Format);
        var e = r.Eintraege[0];
        Assert.Equal(["Mail", "https://mail.example", "anna", "p1", "Zeile 1\nZeile 2", "JBFHX9CSUMMI2IFV", "Arbeit", "true"],
            new[] { "name", "url", "benutzer", "passwort", "notiz", "totp", "ordner", "favorit" }.Select(k => W(e[k])));
        // The source type "note" is mapped to art "notiz".
        Assert.Equal("notiz", (string?)r.Eintraege[2]["art"]);
        // Die zweite Zeile ist dieselbe Anmeldung.
        Assert.Equal((2, 1), v.Kopie(out _).Hinzufuegen(r.Eintraege));
    }

    [Fact]
    public void Chrome_Csv_mit_Anfuehrungszeichen()
    {
        // Quoted cells may hold the comma separator, a doubled quote standing for one quote, and a
        // raw line break. CRLF line ends are accepted.
        var r = Import.Csv("name,url,username,password,note\r\nbank.example,https://bank.example/,\"Müller, Anna\",\"a\"\"b\nc\",\r\n");
        Assert.Equal("Chrome/Edge", r.Format);
        var e = Assert.Single(r.Eintraege);
        Assert.Equal(("Müller, Anna", "a\"b\nc"), ((string?)e["benutzer"], (string?)e["passwort"]));
    }

    [Fact]
    public void Csv_ohne_Kopfzeile_und_leere_Zeilen()
    {
        var r = Import.Csv("Bank;https://bank.example;anna;p1;Notiz\n\n;;;;\n;https://www.shop.example/a;;;\n");
        Assert.Equal(("CSV ohne Überschrift", 1), (r.Format, r.Uebersprungen));
        Assert.Equal(["Bank", "shop.example"], r.Eintraege.Select(e => (string?)e["name"]));
        Assert.Equal(("p1", "Notiz"), ((string?)r.Eintraege[0]["passwort"], (string?)r.Eintraege[0]["notiz"]));
        // Ohne Passwortspalte und mit weniger als vier Spalten wird keine Zeile genommen.
        var kurz = Import.Csv("titel,notiz\na,b\n");
        // Two rows are reported as skipped out of two lines, so the first line is not taken as a
        // header here.
        Assert.Equal((0, 2), (kurz.Eintraege.Count, kurz.Uebersprungen));
    }

    [Fact]
    public void Bitwarden_Json()
    {
        // folderId is resolved through the folders list into ordner. Type 1 becomes login and type
        // 3 becomes karte. The first URI goes to url and further ones to the urls array. A custom
        // field of type 1 is marked geheim.
        var r = Import.Datei(Datei("bw.json", """
            {"folders":[{"id":"f1","name":"Privat"}],
             "items":[
              {"type":1,"name":"Konto","folderId":"f1","favorite":true,"notes":"n",
               "login":{"username":"anna","password":"p1","totp":"JBFHX9CSUMMI2IFV",
                        "uris":[{"uri":"https://a.example"},{"uri":"https://b.example"}]},
               "fields":[{"name":"PIN","value":"1234","type":1}]},
              {"type":3,"name":"Karte","card":{"cardholderName":"Anna","number":"4111"}}]}
            """));
        Assert.Equal("Bitwarden", r.Format);
        var (konto, karte) = (r.Eintraege[0], r.Eintraege[1]);
        Assert.Equal(["login", "anna", "p1", "JBFHX9CSUMMI2IFV", "https://a.example", "Privat", "true"],
            new[] { "art", "benutzer", "passwort", "totp", "url", "ordner", "favorit" }.Select(k => W(konto[k])));
        Assert.Equal("https://b.example", (string?)konto["urls"]![0]);
        Assert.Equal(("PIN", true), ((string?)konto["felder"]![0]!["name"], (bool)konto["felder"]![0]!["geheim"]!));
        Assert.Equal("karte", (string?)karte["art"]);
        // Card values become felder named after their source keys. Of the two, only number is
        // marked geheim.
        Assert.Equal(["cardholderName False", "number True"], karte["felder"]!.AsArray().Select(f => $"{f!["name"]} {(bool)f["geheim"]!}"));
    }

    [Fact]
    public void KeePass_Xml_Gruppen_Papierkorb_AutoType()
    {
        var r = Import.Datei(Datei("kp.xml", """
            <KeePassFile><Root><Group><Name>Datenbank</Name>
              <Entry><String><Key>Title</Key><Value>Oben</Value></String></Entry>
              <Group><Name>Arbeit</Name><Group><Name>Mail</Name>
                <Entry>
                  <String><Key>Title</Key><Value></Value></String>
                  <String><Key>URL</Key><Value>https://www.mail.example/</Value></String>
                  <String><Key>UserName</Key><Value>anna</Value></String>
                  <String><Key>otp</Key><Value>otpauth://totp/x?secret=JBSWY3DPEHPK3PXP</Value></String>
                  <String><Key>Kundennr</Key><Value>42</Value></String>
                  <AutoType><DefaultSequence>{USERNAME}{TAB}{PASSWORD}{ENTER}</DefaultSequence>
                    <Association><Window>Mail - *</Window></Association></AutoType>
                </Entry></Group></Group>
              <Group><Name>Recycle Bin</Name>
                <Entry><String><Key>Title</Key><Value>Weg</Value></String></Entry>
                <Group><Name>Tief</Name><Entry><String><Key>Title</Key><Value>Auch weg</Value></String></Entry></Group>
              </Group>
            </Group></Root></KeePassFile>
            """));
        Assert.Equal(["Oben", "mail.example"], r.Eintraege.Select(e => (string?)e["name"]));
        Assert.Null(r.Eintraege[0]["ordner"]);
        var m = r.Eintraege[1];
        // The otp value is kept unchanged as totp. The placeholders {USERNAME} and {PASSWORD} are
        // rewritten as {BENUTZER} and {PASSWORT}, and the window association goes to fenster.
        Assert.Equal(["Arbeit/Mail", "anna", "otpauth://totp/x?secret=JBFHX9CSUMMI2IFV", "{BENUTZER}{TAB}{PASSWORT}{ENTER}", "Mail - *"],
            new[] { "ordner", "benutzer", "totp", "autotype", "fenster" }.Select(k => W(m[k])));
        Assert.Equal(("Kundennr", "42"), ((string?)m["felder"]![0]!["name"], (string?)m["felder"]![0]!["wert"]));
        // Only the unknown key Kundennr becomes a custom field; title, URL, user name and otp are
        // not repeated in felder.
        Assert.Single(m["felder"]!.AsArray());
    }

    // Jedes Format traegt andere Felder; gelesen wird ueber Import.Datei wie beim Einlesen einer Datei.
    [Theory]
    [InlineData(".csv", "favorit")]
    [InlineData(".json", "favorit autotype fenster art")]
    [InlineData(".xml", "autotype fenster art")]
    public void Export_wird_wieder_eingelesen(string endung, string mehr)
    {
        // Commas, quotes and a line break in the values test the writers' escaping. The sparse
        // second and third entries rely on W turning missing keys into "" on both sides.
        JsonObject[] eintraege =
        [
            new() { ["art"] = "login", ["name"] = "Bank, \"privat\"", ["url"] = "https://bank.example", ["benutzer"] = "anna",
                ["passwort"] = "p\"1,2", ["notiz"] = "Zeile 1\nZeile 2", ["totp"] = "JBFHX9CSUMMI2IFV", ["ordner"] = "Arbeit/Mail",
                ["favorit"] = true, ["autotype"] = "{BENUTZER}{ENTER}", ["fenster"] = "Bank*" },
            new() { ["art"] = "login", ["name"] = "Ohne Ordner", ["passwort"] = "p2" },
            new() { ["art"] = "notiz", ["name"] = "Notiz", ["notiz"] = "nur Text" },
        ];
        var text = endung switch
        {
            ".csv" => Import.CsvExport(eintraege),
            ".json" => Import.JsonExport(eintraege),
            _ => Import.KeePassXmlExport(eintraege),
        };
        var zurueck = Import.Datei(Datei("export" + endung, text)).Eintraege;
        Assert.Equal(3, zurueck.Count);
        foreach (var e in eintraege)
        {
            // Entries are matched by name, so the order the formats write them in does not matter.
            var z = Assert.Single(zurueck, x => W(x["name"]) == W(e["name"]));
            foreach (var k in ("url benutzer passwort notiz totp ordner " + mehr).Split(' '))
                Assert.True(W(e[k]) == W(z[k]), $"{endung} {k}: {W(e[k])} / {W(z[k])}");
            // The input has no custom fields, so none may appear after the round trip.
            Assert.Null(z["felder"]);
        }
    }

    [Fact]
    public void Authenticator_Migrationslink()
    {
        // These helpers build protobuf bytes. F writes field nr with wire type 2 and a one-byte
        // length, so values must stay below 128 bytes. Z writes wire type 0 with a one-byte
        // varint, so numbers must stay below 128.
        static byte[] F(int nr, byte[] w) => [(byte)(nr << 3 | 2), (byte)w.Length, .. w];
        static byte[] Z(int nr, int w) => [(byte)(nr << 3), (byte)w];
        static byte[] T(string s) => Encoding.UTF8.GetBytes(s);
        var geheim = T("12345678901234567890");
        // As the assertions show, field 4 set to 1 gives SHA1 and set to 2 gives SHA256. Field 5
        // set to 1 gives 6 digits and set to 2 gives 8. Field 6 set to 2 gives totp and set to 1
        // gives hotp. An account name prefixed with the issuer and a colon is split into name and
        // user.
        byte[] eins = [.. F(1, geheim), .. F(2, T("Beispiel:anna@example.org")), .. F(3, T("Beispiel")), .. Z(4, 1), .. Z(5, 1), .. Z(6, 2)];
        // Without an issuer the account name is used for both name and user. ordner is always
        // "Authenticator".
        byte[] zwei = [.. F(1, geheim), .. F(2, T("bob")), .. Z(4, 2), .. Z(5, 2)];
        byte[] drei = [.. F(1, geheim), .. F(2, T("zaehler")), .. Z(6, 1), .. Z(7, 7)];   // HOTP mit Zaehler
        byte[] daten = [.. F(1, eins), .. F(1, zwei), .. F(1, drei), .. Z(2, 1)];   // Feld 2 (Version) wird uebersprungen
        // The payload is Base64-encoded and then URL-escaped into the data parameter.
        var l = AuthMigration.Lesen("otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(daten)));
        Assert.Equal(3, l.Count);
        Assert.Equal(("Beispiel", "anna@example.org", "Authenticator"), ((string?)l[0]["name"], (string?)l[0]["benutzer"], (string?)l[0]["ordner"]));
        Assert.Equal(("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 6, 30, "SHA1"), Krypto.TotpLesen((string)l[0]["totp"]!));
        Assert.Equal(("bob", "bob"), ((string?)l[1]["name"], (string?)l[1]["benutzer"]));
        Assert.Equal(("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 8, 30, "SHA256"), Krypto.TotpLesen((string)l[1]["totp"]!));
        Assert.StartsWith("otpauth://hotp/", (string)l[2]["totp"]!);
        Assert.EndsWith("&counter=7", (string)l[2]["totp"]!);
        // A link without a data parameter is rejected with FormatException.
        Assert.Throws<FormatException>(() => AuthMigration.Lesen("otpauth-migration://offline?x=1"));
    }
}
