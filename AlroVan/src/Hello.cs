using Windows.Security.Credentials.UI;

namespace AlroVan;

/// <summary>Windows Hello: die Bestätigung des Benutzers für das eigene Fenster.</summary>
internal static class Hello
{
    /// False, wenn Hello fehlt, nicht eingerichtet ist oder abgelehnt wurde.
    public static async Task<bool> Bestaetigen(IntPtr fenster, string text)
    {
        try
        {
            if (await UserConsentVerifier.CheckAvailabilityAsync() != UserConsentVerifierAvailability.Available) return false;
            return await UserConsentVerifierInterop.RequestVerificationForWindowAsync(fenster, text) == UserConsentVerificationResult.Verified;
        }
        catch { return false; }
    }
}
