using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AlroVan;

/// <summary>Fenster und Tastatur über user32: wer vorne steht, nach vorne holen und tippen.</summary>
internal static class Tippen
{
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder text, int n);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int befehl);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] eingaben, int groesse);

    private const uint INPUT_KEYBOARD = 1, KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public EINGABE u; }
    // The union must be as large as MOUSEINPUT, or SendInput refuses the size.
    [StructLayout(LayoutKind.Explicit)]
    private struct EINGABE { [FieldOffset(0)] public KEYBDINPUT ki; [FieldOffset(0)] public MOUSEINPUT mi; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }

    /// Prozessnummer und -name des Fensters; der Name ist leer, wenn er sich nicht lesen lässt.
    public static (int pid, string name) Prozess(IntPtr fenster)
    {
        GetWindowThreadProcessId(fenster, out var pid);
        try { return ((int)pid, Process.GetProcessById((int)pid).ProcessName); }
        catch { return ((int)pid, ""); }
    }

    public static string Titel(IntPtr fenster)
    {
        var text = new StringBuilder(GetWindowTextLength(fenster) + 1);
        GetWindowText(fenster, text, text.Capacity);
        return text.ToString();
    }

    /// Holt das Fenster aus der Taskleiste und nach vorne; true nur, wenn es dann vorne steht.
    public static bool NachVorn(IntPtr fenster)
    {
        if (fenster == IntPtr.Zero) return false;
        if (IsIconic(fenster)) ShowWindow(fenster, 9);
        for (int i = 0; i < 10 && GetForegroundWindow() != fenster; i++)
        {
            BringWindowToTop(fenster);
            SetForegroundWindow(fenster);
            Thread.Sleep(30);
        }
        return GetForegroundWindow() == fenster;
    }

    /// Spielt die Schritte von Treffer.Folge ab: text, taste, pause (ms).
    public static void Folge(List<(string Art, string Wert)> schritte)
    {
        TastenFrei();
        foreach (var (art, wert) in schritte)
        {
            if (art == "text") Text(wert);
            else if (art == "taste") Sonder(wert);
            else if (art == "pause" && int.TryParse(wert, out var ms)) Thread.Sleep(ms);
            Thread.Sleep(25);
        }
    }

    /// Wartet, bis Strg, Alt, Umschalt und Win des Tastenkürzels losgelassen sind (höchstens 3 s).
    public static void TastenFrei()
    {
        int[] tasten = { 0x10, 0x11, 0x12, 0x5B, 0x5C };
        for (int i = 0; i < 150 && tasten.Any(t => GetAsyncKeyState(t) < 0); i++) Thread.Sleep(20);
    }

    public static void Sonder(string name)
    {
        if (name == "LEEREN")
        {
            // Alles markieren, dann löschen.
            Senden(Taste(0x11, false), Taste(0x41, false), Taste(0x41, true), Taste(0x11, true));
            Senden(Taste(0x2E, false), Taste(0x2E, true));
            return;
        }
        ushort vk = name switch
        {
            "TAB" => 0x09, "ENTER" => 0x0D, "DOWN" => 0x28, "UP" => 0x26, "LEFT" => 0x25, "RIGHT" => 0x27,
            "HOME" => 0x24, "END" => 0x23, "BACKSPACE" => 0x08, "ESC" => 0x1B, "SPACE" => 0x20, _ => 0,
        };
        if (vk != 0) Senden(Taste(vk, false), Taste(vk, true));
    }

    /// Tippt Unicode-Text Zeichen für Zeichen über SendInput; ein Zeilenumbruch wird Enter.
    public static void Text(string s)
    {
        foreach (var c in s)
        {
            if (c == '\r') continue;
            if (c == '\n') { Sonder("ENTER"); continue; }
            Senden(Zeichen(c, false), Zeichen(c, true));
        }
    }

    private static INPUT Taste(ushort vk, bool hoch)
    {
        // Pfeile, Pos1 und Ende liegen auf dem erweiterten Block.
        uint flags = (hoch ? KEYEVENTF_KEYUP : 0) | (vk is >= 0x21 and <= 0x2E ? KEYEVENTF_EXTENDEDKEY : 0);
        return new INPUT { type = INPUT_KEYBOARD, u = new EINGABE { ki = new KEYBDINPUT { wVk = vk, dwFlags = flags } } };
    }

    private static INPUT Zeichen(char c, bool hoch) =>
        new() { type = INPUT_KEYBOARD, u = new EINGABE { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | (hoch ? KEYEVENTF_KEYUP : 0) } } };

    private static void Senden(params INPUT[] eingaben) => SendInput((uint)eingaben.Length, eingaben, Marshal.SizeOf<INPUT>());
}
