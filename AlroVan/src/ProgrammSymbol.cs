namespace AlroVan;

/// <summary>Das Symbol des Programms: das der eigenen exe.</summary>
internal static class ProgrammSymbol
{
    /// Null, wenn die exe keins hergibt.
    public static Icon? Laden()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { return null; }
    }
}
