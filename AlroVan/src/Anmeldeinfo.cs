using System.Runtime.InteropServices;
using System.Text;

namespace AlroVan;

/// <summary>Liest und schreibt Windows-Anmeldeinformationen (Credential Manager / Zugangsdatenverwaltung).
/// Anders als der Browser können hier auch RDP-, Mail- und Netzwerk-Konten auftauchen. Leserechte auf
/// fremde Einträge existieren nicht (das ist der Windows-Sicherheitsanspruch – und genau der Nutzen).</summary>
internal static class Anmeldeinfo {
    /// <summary>
    /// The values are the Win32 credential type numbers and are passed to the API as plain ints, so
    /// they must not be renumbered.
    /// </summary>
    public enum Art { Allgemein = 1, Domaene = 2, Zertifikat = 3, Sichtbar = 4 }
    public sealed record Eintrag(string Ziel, Art Typ, string Benutzer, string Kommentar, DateTime Geschrieben,
                                 int Persist, bool PasswortLesbar);

    private const int CRED_PERSIST_LOCAL_MACHINE = 2, CRED_PERSIST_ENTERPRISE = 3;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL {
        public int Flags, Type;
        public string TargetName, Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias, UserName;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref CREDENTIAL c, int flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string ziel, int typ, int flags, out IntPtr c);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string ziel, int typ, int flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredEnumerateW(string filter, int flags, out int anzahl, out IntPtr liste);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr p);

    /// <summary>Legt eine allgemeine Anmeldeinformation an oder überschreibt sie – Persist Enterprise,
    /// wie es die Windows-Zugangsdatenverwaltung auch tut.</summary>
    public static bool Schreiben(string ziel, string benutzer, string passwort, Art typ,
                                 string? kommentar = null) {
        // The password is stored as UTF-16 with no terminator, so "pw" becomes 4 bytes and
        // CredentialBlobSize is 4.
        var blob = Encoding.Unicode.GetBytes(passwort);
        // At least one byte is allocated so an empty password still gets a valid pointer, while
        // CredentialBlobSize stays 0.
        var ptr = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var c = new CREDENTIAL {
                Type = (int)typ, TargetName = ziel, UserName = benutzer,
                CredentialBlob = ptr, CredentialBlobSize = blob.Length,
                Persist = CRED_PERSIST_ENTERPRISE, Comment = kommentar ?? "LANVEDOR Passwortmanager"
            };
            return CredWriteW(ref c, 0);
        } finally { Marshal.FreeHGlobal(ptr); }
    }

    public static bool Loeschen(string ziel, Art typ) => CredDeleteW(ziel, (int)typ, 0);

    public static List<Eintrag> Liste() {
        var liste = new List<Eintrag>();
        // If enumeration fails, an empty list comes back and nothing is freed, because no buffer
        // was handed out.
        if (!CredEnumerateW(null, 0x1, out int anzahl, out var p)) return liste;
        try {
            for (int i = 0; i < anzahl; i++) {
                // The native result is an array of pointers, so entry 3 sits at offset 24 on
                // 64-bit.
                var ptr = Marshal.ReadIntPtr(p, i * IntPtr.Size);
                var c = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                // PtrToStructure copies the strings into managed memory, so the records stay valid
                // after CredFree.
                liste.Add(new Eintrag(c.TargetName, (Art)c.Type, c.UserName ?? "",
                    c.Comment ?? "", DateTime.FromFileTime(c.LastWritten), c.Persist,
                    ((Art)c.Type is Art.Allgemein or Art.Sichtbar) && c.CredentialBlobSize > 0));
            }
        } finally { CredFree(p); }
        // Sorting is ordinal and ignores case, so "b" and "B" stay together.
        return liste.OrderBy(x => x.Ziel, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Lesbares Passwort – nur für allgemeine und sichtbare Einträge (und nur für das eigene,
    /// angemeldete Konto lesbar). Binäre Blobs = nicht lesbar → null.</summary>
    public static string? Passwort(string ziel, Art typ) {
        if (!CredReadW(ziel, (int)typ, 0, out var p)) return null;
        try {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // An empty blob is reported as null, just like an unreadable one.
            if (c.CredentialBlobSize == 0 || c.CredentialBlob == IntPtr.Zero) return null;
            var raw = new byte[c.CredentialBlobSize];
            Marshal.Copy(c.CredentialBlob, raw, 0, raw.Length);
            // UTF-16 vor UTF-8 probieren; enthält das Ergebnis keine Steuerzeichen, war's UTF-16-Text.
            var u16 = Encoding.Unicode.GetString(raw);
            // An odd byte count cannot be UTF-16, and any control character other than tab rules
            // it out.
            bool u16ok = raw.Length % 2 == 0 && u16.All(ch => ch >= 32 || ch == '\t');
            return u16ok ? u16 : Encoding.UTF8.GetString(raw);
        } finally { CredFree(p); }
    }

    /// <summary>
    /// Sichtbar (4) has no name of its own here and is shown as Other/Sonstige.
    /// </summary>
    public static string TypName(Art a, bool en) => a switch {
        Art.Allgemein => en ? "Generic" : "Allgemein",
        Art.Domaene => en ? "Windows (network)" : "Windows (Netzwerk)",
        Art.Zertifikat => en ? "Certificate" : "Zertifikat",
        _ => en ? "Other" : "Sonstige"
    };
}
