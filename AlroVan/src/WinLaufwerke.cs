using System.Runtime.InteropServices;
using System.Text;
using AlroVan.Kern;

namespace AlroVan;

/// <summary>Netzlaufwerke unter Windows, über mpr.dll. Die Codes sind die Win32-Fehlernummern, die Laufwerke.FehlerText kennt.</summary>
internal sealed class WinLaufwerke : ILaufwerkSystem
{
    private const int RESOURCETYPE_DISK = 1, RESOURCE_CONNECTED = 1, CONNECT_UPDATE_PROFILE = 1, ERROR_NO_MORE_ITEMS = 259;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NETRESOURCE
    {
        public int dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetGetConnection(string lokal, StringBuilder ziel, ref int laenge);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetAddConnection2(NETRESOURCE n, string? passwort, string? benutzer, int flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetCancelConnection2(string name, int flags, bool erzwingen);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetOpenEnum(int scope, int typ, int usage, IntPtr start, out IntPtr liste);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] private static extern int WNetEnumResource(IntPtr liste, ref int anzahl, IntPtr puffer, ref int groesse);
    [DllImport("mpr.dll")] private static extern int WNetCloseEnum(IntPtr liste);

    public string Verbunden(string buchstabe)
    {
        var ziel = new StringBuilder(1024);
        int laenge = ziel.Capacity;
        return WNetGetConnection(buchstabe, ziel, ref laenge) == 0 ? ziel.ToString() : null!;
    }

    /// Antwortet der Pfad innerhalb der Zeit? Ein hängender Server hält so nicht auf.
    public bool Erreichbar(string pfad, int ms)
    {
        var probe = Task.Run(() => Directory.Exists(pfad));
        return probe.Wait(ms) && probe.Result;
    }

    public int Verbinden(string buchstabe, string pfad, string benutzer, string passwort, bool dauerhaft) =>
        WNetAddConnection2(new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpLocalName = buchstabe, lpRemoteName = pfad },
            passwort == "" ? null : passwort, benutzer == "" ? null : benutzer, dauerhaft ? CONNECT_UPDATE_PROFILE : 0);

    public int Trennen(string name, bool erzwingen) => WNetCancelConnection2(name, CONNECT_UPDATE_PROFILE, erzwingen);

    public bool AnmeldungSchreiben(string ziel, string benutzer, string passwort) =>
        Anmeldeinfo.Schreiben(ziel, benutzer, passwort, Anmeldeinfo.Art.Domaene);

    /// Jede verbundene Freigabe, mit Buchstaben oder ohne ("").
    public List<(string Buchstabe, string Pfad)> AlleVerbundenen()
    {
        var liste = new List<(string, string)>();
        if (WNetOpenEnum(RESOURCE_CONNECTED, RESOURCETYPE_DISK, 0, IntPtr.Zero, out var h) != 0) return liste;
        int groesse = 16384;
        var puffer = Marshal.AllocHGlobal(groesse);
        try
        {
            while (true)
            {
                int anzahl = -1, g = groesse;
                if (WNetEnumResource(h, ref anzahl, puffer, ref g) != 0) break;
                for (int i = 0; i < anzahl; i++)
                {
                    var n = Marshal.PtrToStructure<NETRESOURCE>(puffer + i * Marshal.SizeOf<NETRESOURCE>())!;
                    if (!string.IsNullOrEmpty(n.lpRemoteName)) liste.Add((n.lpLocalName ?? "", n.lpRemoteName));
                }
            }
        }
        finally { Marshal.FreeHGlobal(puffer); WNetCloseEnum(h); }
        return liste;
    }
}
