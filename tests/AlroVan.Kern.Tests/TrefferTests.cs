/*
 * Tests Treffer: ranking stored entries against a window title and a program name, and turning an
 * autotype string into a list of (kind, value) steps.
 */
using System.Text.Json.Nodes;

namespace AlroVan.Kern.Tests;

public class TrefferTests
{
    [Fact]
    public void Suchen_bewertet_Fenster_Programm_Server_Adresse_Name()
    {
        (string, JsonObject)[] eintraege =
        [
            ("f", new() { ["name"] = "F1", ["fenster"] = "Nichts\n*Anmeldung - Bank*" }),
            ("p", new() { ["name"] = "P1", ["programm"] = "notepad.exe, PuTTY.exe" }),
            ("s", new() { ["name"] = "S1", ["url"] = @"\\srv01\daten" }),
            ("h", new() { ["name"] = "H1", ["url"] = "https://konto.example.org/login", ["favorit"] = true }),
            ("t", new() { ["name"] = "T1", ["url"] = "https://www.beispielbank.de" }),
            ("n", new() { ["name"] = "Kasse" }),
            ("z", new() { ["name"] = "Kasse", ["art"] = "notiz" }),
            ("x", new() { ["name"] = "X1", ["url"] = "https://anderes.test" }),
        ];
        var titel = "Anmeldung - Bank | srv01 | konto.example.org | Beispielbank | Kasse";
        // Expected scores: window pattern 100, program list 90 (the program name is matched
        // without regard to case), server path 85, host 73, domain in the title 55 and name in the
        // title 45. The note entry and the unmatched entry drop out, and the results are sorted by
        // score.
        var k = Treffer.Suchen(eintraege, titel, "putty.EXE");
        Assert.Equal(["f 100", "p 90", "s 85", "h 73", "t 55", "n 45"], k.Select(x => $"{x.Id} {x.Punkte}"));
    }

    [Fact]
    public void Folge_zerlegt_Platzhalter_Tasten_und_Pausen()
    {
        var e = new JsonObject { ["benutzer"] = "anna", ["passwort"] = "p{1}", ["url"] = "https://a.example" };
        // {passwort} matches in lowercase and {TOTP} calls the delegate. An unreadable PAUSE
        // becomes 300, DELAY 99999 is capped at 10000, and LEERTASTE and CLEARFIELD map to SPACE
        // and LEEREN. An unknown placeholder and a lone trailing brace stay as text.
        var f = Treffer.Folge("{USERNAME}{TAB}{passwort}{DELAY 50}{TOTP}{ENTER}x {LEERTASTE}{URL}{PAUSE abc}{DELAY 99999}{CLEARFIELD}{UNBEKANNT}{", e, () => "123456");
        Assert.Equal(
        [
            ("text", "anna"), ("taste", "TAB"), ("text", "p{1}"), ("pause", "50"), ("text", "123456"), ("taste", "ENTER"),
            ("text", "x "), ("taste", "SPACE"), ("text", "https://a.example"), ("pause", "300"), ("pause", "10000"),
            ("taste", "LEEREN"), ("text", "{UNBEKANNT}"), ("text", "{"),
        ], f);
        // A blank sequence falls back to user, TAB, password, ENTER.
        Assert.Equal([("text", "anna"), ("taste", "TAB"), ("text", "p{1}"), ("taste", "ENTER")], Treffer.Folge(" ", e));
    }
}
