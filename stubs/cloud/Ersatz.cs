// Stand-in for the cloud server that AlroVan.Kern/src/Cloud.cs talks to, written from that
// client's calls: browser login (login flow v2 with app passwords), the cloud vault header, the
// entries with revisions, trash and tombstones, and entries shared with another user.
// State lives in memory and is written back to the data file (--daten, default cloud-daten.json):
// {"benutzer":[{"name","passwort","app":[app passwords],"tresor":{header},"eintraege":[rows]}],
//  "geteilt":[{"von","an","id","schluessel","recht"}]}
// A share points at the owner's row; "schluessel" is the entry key packed for the recipient.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AlroVan.CloudErsatz;

public static class Ersatz
{
    const string A = "/m/passwort/api";

    /// <summary>Builds and starts the stand-in on url (port 0 picks a free one) with the data file.</summary>
    public static async Task<WebApplication> Starten(string url, string datei)
    {
        var app = Bauen(["--urls", url, "--daten", datei, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Bauen(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        b.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = b.Build();
        var s = new Stand(b.Configuration["daten"] ?? "cloud-daten.json");
        var logins = new Dictionary<string, JsonObject?>();
        static long Jetzt() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static string Basis(HttpRequest r) => r.Scheme + "://" + r.Host;
        static IResult Json(JsonNode n, int st = 200) => Results.Text(n.ToJsonString(), "application/json", null, st);
        static async Task<JsonObject?> Koerper(HttpRequest r)
        {
            try { return (await JsonNode.ParseAsync(r.Body)) as JsonObject; } catch { return null; }
        }

        app.MapGet(A + "/info", () => Json(new JsonObject { ["modul"] = "passwort", ["version"] = 1 }));

        // ── Login flow v2: start, the page where the user signs in, poll ──
        app.MapPost("/login/v2", (HttpRequest r) =>
        {
            var token = Zufall(32);
            lock (logins) logins[token] = null;
            return Json(new JsonObject
            {
                ["login"] = Basis(r) + "/login/v2/flow/" + token,
                ["poll"] = new JsonObject { ["token"] = token, ["endpoint"] = Basis(r) + "/login/v2/poll" },
            });
        });
        static IResult Seite(string text, int st = 200) => Results.Content(
            "<!doctype html><meta charset=utf-8><title>Anmelden</title><p>" + WebUtility.HtmlEncode(text) +
            "<form method=post><input name=name placeholder=Name> <input name=passwort type=password>" +
            " <button>Anmelden</button></form>", "text/html; charset=utf-8", null, st);
        app.MapGet("/login/v2/flow/{token}", (string token) =>
        {
            lock (logins) return logins.ContainsKey(token) ? Seite("Mit Name und Passwort anmelden") : Results.NotFound();
        });
        app.MapPost("/login/v2/flow/{token}", async (HttpRequest r, string token) =>
        {
            var f = await r.ReadFormAsync();
            string name = f["name"].ToString(), pw = f["passwort"].ToString();
            lock (logins) lock (s)
            {
                if (!logins.ContainsKey(token)) return Results.NotFound();
                var u = s.Nutzer(name);
                if (u == null || (string?)u["passwort"] != pw) return Seite("Name oder Passwort falsch", 403);
                var apw = Zufall(24);
                Stand.Liste(u, "app").Add(apw);
                s.Sichern();
                logins[token] = new JsonObject { ["server"] = Basis(r), ["loginName"] = name, ["appPassword"] = apw };
            }
            return Results.Content("<!doctype html><meta charset=utf-8><p>Angemeldet. Dieses Fenster kann zu.",
                "text/html; charset=utf-8");
        });
        app.MapPost("/login/v2/poll", async (HttpRequest r) =>
        {
            var token = r.HasFormContentType ? (await r.ReadFormAsync())["token"].ToString() : "";
            lock (logins)
            {
                if (logins.GetValueOrDefault(token) is not JsonObject fertig) return Results.NotFound();
                logins.Remove(token);
                return Json(fertig);
            }
        });

        // ── Everything below needs Basic auth with the password or an app password ──
        IResult Mit(HttpRequest r, Func<JsonObject, IResult> f) { lock (s) return s.Wer(r) is JsonObject u ? f(u) : Results.Unauthorized(); }
        // A change: the next rev and the server's time, then the file.
        IResult Geaendert(JsonObject z, int st = 200)
        {
            z["rev"] = ((long?)z["rev"] ?? 0) + 1;
            z["geaendert"] = Jetzt();
            s.Sichern();
            return Json(new JsonObject { ["rev"] = z["rev"]!.DeepClone(), ["geaendert"] = z["geaendert"]!.DeepClone() }, st);
        }
        static bool Weg(JsonObject? z) => z == null || (bool?)z["weg"] == true;

        app.MapGet(A + "/tresor", (HttpRequest r) => Mit(r, u =>
        {
            var k = u["tresor"]?.DeepClone() as JsonObject ?? new JsonObject { ["eingerichtet"] = false };
            k["eingerichtet"] ??= true;
            return Json(k);
        }));
        // A device changed the vault password or recovery code: the header takes its key data.
        app.MapPut(A + "/tresor", async (HttpRequest r) =>
        {
            var k = await Koerper(r);
            return Mit(r, u =>
            {
                if (k == null || u["tresor"] is not JsonObject t) return Results.NotFound();
                foreach (var f in new[] { "kdf", "salz", "iter", "schluessel", "wiederherstellung" })
                    if (k[f] != null) t[f] = k[f]!.DeepClone();
                t["rev"] = ((long?)t["rev"] ?? 0) + 1;
                s.Sichern();
                return Json(t.DeepClone());
            });
        });
        app.MapGet(A + "/eintraege", (HttpRequest r) => Mit(r, u =>
        {
            // With seit: every row changed at or after that second, deletions as geloescht.
            long? seit = long.TryParse(r.Query["seit"], out var x) ? x : null;
            var l = new JsonArray();
            foreach (var z in Stand.Liste(u, "eintraege").OfType<JsonObject>())
            {
                bool tot = (bool?)z["geloescht"] == true;
                if (seit == null ? !tot : (long)z["geaendert"]! >= seit)
                    l.Add(tot ? new JsonObject { ["id"] = z["id"]!.DeepClone(), ["rev"] = z["rev"]!.DeepClone(),
                        ["geaendert"] = z["geaendert"]!.DeepClone(), ["geloescht"] = true } : z.DeepClone());
            }
            return Json(new JsonObject { ["eintraege"] = l, ["jetzt"] = Jetzt() });
        }));
        app.MapPost(A + "/eintraege", async (HttpRequest r) =>
        {
            var k = await Koerper(r);
            return Mit(r, u =>
            {
                if ((string?)k?["id"] is not { Length: > 0 } id || (string?)k["daten"] is not string daten)
                    return Results.BadRequest();
                var alt = s.Zeile(u, id);
                if (!Weg(alt)) return Json(new JsonObject { ["aktuell"] = alt!.DeepClone() }, 409);
                var z = new JsonObject { ["id"] = id, ["daten"] = daten, ["rev"] = (long?)alt?["rev"] ?? 0, ["erstellt"] = Jetzt() };
                if ((string?)k["schluessel"] is { Length: > 0 } ks) z["schluessel"] = ks;
                Stand.Liste(u, "eintraege").Remove(alt);
                Stand.Liste(u, "eintraege").Add(z);
                return Geaendert(z, 201);
            });
        });
        app.MapPut(A + "/eintraege/{id}", async (HttpRequest r, string id) =>
        {
            var k = await Koerper(r);
            return Mit(r, u =>
            {
                if ((string?)k?["daten"] is not string daten) return Results.BadRequest();
                var z = s.Zeile(u, id);
                if (z == null)
                {
                    // Not our own row: a share to us, writable where recht is "schreiben".
                    var g = Stand.Liste(s.D, "geteilt").OfType<JsonObject>()
                        .FirstOrDefault(x => (string?)x["an"] == (string?)u["name"] && (string?)x["id"] == id);
                    z = s.Zeile(s.Nutzer((string?)g?["von"]), id);
                    if (z == null || (bool?)z["geloescht"] == true) return Results.NotFound();
                    if ((string?)g!["recht"] != "schreiben") return Results.StatusCode(403);
                }
                if (Weg(z)) return Results.NotFound();
                if ((long?)k["rev"] != (long?)z["rev"]) return Json(new JsonObject { ["aktuell"] = z.DeepClone() }, 409);
                z["daten"] = daten;
                if ((string?)k["schluessel"] is { Length: > 0 } ks) z["schluessel"] = ks;
                return Geaendert(z);
            });
        });
        app.MapDelete(A + "/eintraege/{id}", (HttpRequest r, string id) => Mit(r, u =>
        {
            var z = s.Zeile(u, id);
            if (Weg(z)) return Results.NotFound();
            // endgueltig=1 leaves only a tombstone, so devices syncing with seit learn of it.
            if (r.Query["endgueltig"] == "1")
            {
                foreach (var f in new[] { "daten", "schluessel", "erstellt" }) z!.Remove(f);
                z!["weg"] = true;
            }
            z!["geloescht"] = true;
            return Geaendert(z);
        }));
        app.MapPost(A + "/eintraege/{id}/wiederherstellen", (HttpRequest r, string id) => Mit(r, u =>
        {
            var z = s.Zeile(u, id);
            if (Weg(z)) return Results.NotFound();
            z!.Remove("geloescht");
            return Geaendert(z);
        }));
        app.MapGet(A + "/geteilt", (HttpRequest r) => Mit(r, u =>
        {
            var l = new JsonArray();
            foreach (var g in Stand.Liste(s.D, "geteilt").OfType<JsonObject>().Where(g => (string?)g["an"] == (string?)u["name"]))
                if (s.Zeile(s.Nutzer((string?)g["von"]), (string?)g["id"]) is JsonObject z && (bool?)z["geloescht"] != true)
                    l.Add(new JsonObject
                    {
                        ["id"] = z["id"]!.DeepClone(), ["daten"] = z["daten"]!.DeepClone(),
                        ["schluessel"] = g["schluessel"]?.DeepClone(), ["recht"] = g["recht"]?.DeepClone() ?? "lesen",
                        ["rev"] = z["rev"]!.DeepClone(), ["geaendert"] = z["geaendert"]!.DeepClone(),
                    });
            return Json(new JsonObject { ["eintraege"] = l });
        }));
        return app;
    }

    static string Zufall(int n) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');
}

/// <summary>The data file's content in memory.</summary>
sealed class Stand(string datei)
{
    public readonly JsonObject D = File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei))!.AsObject() : new();

    public static JsonArray Liste(JsonObject o, string k) => o[k] as JsonArray ?? (JsonArray)(o[k] = new JsonArray());

    public JsonObject? Nutzer(string? name) =>
        Liste(D, "benutzer").OfType<JsonObject>().FirstOrDefault(u => (string?)u["name"] == name);

    public JsonObject? Zeile(JsonObject? u, string? id) =>
        u == null ? null : Liste(u, "eintraege").OfType<JsonObject>().FirstOrDefault(z => (string?)z["id"] == id);

    /// <summary>The user of the request's Basic auth, with the password or an app password.</summary>
    public JsonObject? Wer(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        if (!h.StartsWith("Basic ")) return null;
        string t;
        try { t = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..])); } catch { return null; }
        int i = t.IndexOf(':');
        if (i < 0 || Nutzer(t[..i]) is not JsonObject u) return null;
        var pw = t[(i + 1)..];
        return (string?)u["passwort"] == pw || Liste(u, "app").Any(a => (string?)a == pw) ? u : null;
    }

    public void Sichern()
    {
        File.WriteAllText(datei + ".neu", D.ToJsonString());
        File.Move(datei + ".neu", datei, true);
    }
}
